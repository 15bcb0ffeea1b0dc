/*
 * Draws footprint decals on the client. AddFootprint checks and places each print, then stores it
 * twice: once in the per-instance map keyed by id, and once in a static index keyed by the block
 * the print sits in. The block index is used for the spacing check and for block-level removal.
 * Each frame, OnRenderFrame first drops expired prints. It then groups the visible ones by
 * texture, binds each atlas once, and draws one shared quad per print through a custom shader that
 * rotates, mirrors, crops, fades and fogs it. Init uploads the meshes, atlas and shader before
 * registering the renderer, and Dispose undoes this.
 */
using components.Footprints;
using Footprints.src.managers.rendering;
using Footprints.src.utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Footprints;

public class FootprintRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    /// <summary>
    /// Four quads are uploaded once in Init and shared by every print; GetMeshRef picks one per
    /// print.
    /// </summary>
    private MeshRef quadRef_small, quadRef_small_rect, quadRef_medium, quadRef_large;
    private IShaderProgram shader;
    /// <summary>
    /// Set once in Init from the map height and used as the base for the fog height cutoff in
    /// OnRenderFrame.
    /// </summary>
    private float SEA_LEVEL;
    private float sneakFadeAlpha = 0f; // 0 = not sneaking, 1 = fully visible
    /// <summary>
    /// Last error-log time in seconds per texture, so a missing texture or dimension is logged at
    /// most once every 600 seconds.
    /// </summary>
    private readonly Dictionary<EPrintTexture, double> lastWarningTime = new Dictionary<EPrintTexture, double>();

    public double RenderOrder => 0.5;
    public int RenderRange => 80;

    /// <summary>
    /// Keyed by Footprint.Id. Prints stay here until OnRenderFrame finds them expired, and its size
    /// is what MaxFootprints caps.
    /// </summary>
    public ConcurrentDictionary<int, Footprint> footprints = new ConcurrentDictionary<int, Footprint>();
    /// <summary>
    /// Static and shared by all renderer instances. Each list is mutated only while locking that
    /// list object.
    /// </summary>
    public static ConcurrentDictionary<BlockPos, List<Footprint>> footprintsByBlock = new ConcurrentDictionary<BlockPos, List<Footprint>>();

    private EnumRenderStage _RenderStage = EnumRenderStage.AfterOIT;

    public FootprintRenderer(ICoreClientAPI capi)
    {
        this.capi = capi;
        Init();
    }

    private void Init()
    {
        // Scales the map height by a fixed fraction and rounds it. The result only feeds the
        // fogBlockHeight cutoff.
        SEA_LEVEL = (float)Math.Round(capi.World.BlockAccessor.MapSizeY * .4313725490196078);

        // Quad widths and heights here must stay in step with GetDecalHalfSize, which returns
        // exactly half of each: 0.14 gives 0.07, and 0.1 by 0.2 gives 0.05 by 0.1.
        MeshData meshData_small = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0f, 0.14f, 0.14f);
        MeshData meshData_small_rect = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0f, 0.1f, 0.2f);
        MeshData meshData_medium = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0f, 0.2f, 0.2f);
        MeshData meshData_large = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0f, 0.33f, 0.33f);

        // The shaders read only vertex positions and uvIn, so the colour data is dropped before
        // upload.
        meshData_small.Rgba = null;
        meshData_small_rect.Rgba = null;
        meshData_medium.Rgba = null;
        meshData_large.Rgba = null;

        quadRef_small = capi.Render.UploadMesh(meshData_small);
        quadRef_small_rect = capi.Render.UploadMesh(meshData_small_rect);
        quadRef_medium = capi.Render.UploadMesh(meshData_medium);
        quadRef_large = capi.Render.UploadMesh(meshData_large);

        // Initialize texture atlas and shader - must be done on render thread
        TexturesManager.LoadAtlas(capi);

        // Load shader on render thread
        LoadShader();

        // A shader or texture reload rebuilds the program or atlas in place; Dispose unhooks both
        // handlers.
        capi.Event.ReloadShader += LoadShader;
        capi.Event.ReloadTextures += OnReloadTextures;

        // Registering last means OnRenderFrame cannot run before the meshes, atlas and shader
        // exist.
        capi.Event.RegisterRenderer(this, _RenderStage);
    }

    private void OnReloadTextures()
    {
        TexturesManager.LoadAtlas(capi);
    }

    /// <summary>
    /// Returns the adjusted position, or null when the print is rejected. It is rejected if the
    /// MaxFootprints cap is reached, there is no world or player, pos is null, ProcessPos returns
    /// null, or another print is within MinimalDistance. The visibility flag compares squared
    /// distances, so a RenderDistance of 20 accepts prints up to 400 squared blocks from the
    /// player.
    /// </summary>
    public Vec3f AddFootprint(Entity entity, Vec3f pos, float yawDeg, bool isForPlayer, bool leftFoot, float intensity, EPrintTexture texture, int textureIndex)
    {
        if (footprints.Count >= Core.ConfigClient.MaxFootprints ||
            capi?.World == null ||
            capi?.World.Player == null ||
            pos == null)
        {
            return null;
        }

        // ProcessPos works on a clone, so the caller's vector is not passed in.
        pos = Footprint.ProcessPos(pos.Clone(), entity);
        if (pos == null)
        {
            return null;
        }

        if (Core.ConfigClient.MinimalDistance > 0 && IsTooClose(pos, Core.ConfigClient.MinimalDistance))
        {
            return null;
        }

        var distanceSq = capi.World.Player.Entity.Pos.XYZ.SquareDistanceTo(pos.X, pos.Y, pos.Z);
        Footprint fp = new Footprint(pos, yawDeg, isForPlayer, leftFoot, intensity, texture, distanceSq <= Core.ConfigClient.RenderDistance * Core.ConfigClient.RenderDistance, textureIndex);
        footprints[fp.Id] = fp;

        if (entity is EntityPlayer player)
        {
            // Players scale by the watched "entitySize" attribute, which defaults to 1. Other
            // entities get 0.75 when they have a positive SizeGrowthFactor, and otherwise keep the
            // Size the constructor gave.
            fp.Size = player.WatchedAttributes.GetFloat("entitySize", 1);
        }
        else
        {
            fp.Size = entity.Properties.Client.SizeGrowthFactor > 0 ? 0.75f : fp.Size;
        }

        // The block key floors each coordinate, so X = -3.2 lands in block -4. RemoveFootprint
        // rebuilds the same key from fp.Position, so Position must not change after this point or
        // the print can no longer be found in the index.
        var blockPos = new BlockPos((int)Math.Floor(fp.Position.X), (int)Math.Floor(fp.Position.Y), (int)Math.Floor(fp.Position.Z));

        // The first print in a block creates the list; later prints append under the list's lock.
        footprintsByBlock.AddOrUpdate(blockPos,
        _ => new List<Footprint> { fp },
        (_, list) => { lock (list) { list.Add(fp); } return list; });

        return pos;
    }

    /// <summary>
    /// Recomputes the block key from the print's position. It deletes the block entry once its list
    /// is empty, so IsTooClose and later adds see no empty lists.
    /// </summary>
    public static void RemoveFootprint(Footprint fp)
    {
        var blockPos = new BlockPos((int)Math.Floor(fp.Position.X), (int)Math.Floor(fp.Position.Y), (int)Math.Floor(fp.Position.Z));
        if (footprintsByBlock.TryGetValue(blockPos, out var list))
        {
            lock (list)
            {
                list.Remove(fp);
                if (list.Count == 0)
                {
                    footprintsByBlock.TryRemove(blockPos, out var _);
                }
            }
        }
    }

    /// <summary>
    /// Drops the whole block entry from the spatial index only. Prints in the id map stay there
    /// until they expire.
    /// </summary>
    public static void RemoveAllAtPos(BlockPos blockPos)
    {
        footprintsByBlock.TryRemove(blockPos, out var _);
    }

    /// <summary>
    /// Scans the 3×3 block columns around the new position on the same Y level. A print counts as
    /// too close when its Y is within 0.5 and both its X and Z gaps are below minDistance, which is
    /// a square test, not a circle. Example with minDistance 0.3: an existing print at (10.1, 64,
    /// 5.0) and a new one at (10.3, 64.2, 5.25) give gaps of 0.2 and 0.25, so the result is true.
    /// </summary>
    private bool IsTooClose(Vec3f newPos, float minDistance)
    {
        int baseX = (int)Math.Floor(newPos.X);
        int baseY = (int)Math.Floor(newPos.Y);
        int baseZ = (int)Math.Floor(newPos.Z);

        // Check current block and neighbors in X/Z
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dz = -1; dz <= 1; dz++)
            {
                var checkPos = new BlockPos(baseX + dx, baseY, baseZ + dz);
                if (!footprintsByBlock.TryGetValue(checkPos, out var list))
                    continue;
                lock (list)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        var fp = list[i];
                        if (Math.Abs(fp.Position.Y - newPos.Y) > 0.5f)
                            continue;

                        float dxF = fp.Position.X - newPos.X;
                        if (dxF < 0) dxF = -dxF;
                        if (dxF >= minDistance)
                            continue;

                        float dzF = fp.Position.Z - newPos.Z;
                        if (dzF < 0) dzF = -dzF;
                        if (dzF >= minDistance)
                            continue;

                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Early exits come before any pruning, so expired prints are removed only on frames that get
    /// past the effect toggle and the sneak fade.
    /// </summary>
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (capi.World?.Player?.Entity == null)
        {
            return;
        }

        if (footprints.IsEmpty || !Core.ConfigClient.FootprintEffect)
        {
            return;
        }

        // Sneak-only mode — fade alpha in/out based on sneak state
        if (Core.ConfigClient.RequireSneaking)
        {
            if (capi.World.Player.Entity.Controls.Sneak)
            {
                // The speed settings act as fade durations in seconds. With SneakFadeInSpeed 0.5
                // and 0.1 s frames, alpha rises by 0.2 per frame and is full after 0.5 s.
                sneakFadeAlpha = Math.Min(1f, sneakFadeAlpha + deltaTime / Core.ConfigClient.SneakFadeInSpeed);
            }
            else
            {
                sneakFadeAlpha = Math.Max(0f, sneakFadeAlpha - deltaTime / Core.ConfigClient.SneakFadeOutSpeed);
            }
        }
        else
        {
            sneakFadeAlpha = 1f;
        }

        // Once fully faded out, the frame returns before the shader is bound.
        if (sneakFadeAlpha <= 0f)
            return;

        bool lowRes = Core.ConfigClient.LowResolution;

        // Setup shader
        shader.Use();
        // These uniforms are shared by every print this frame. The fog values here feed the
        // fragment shader's fog formula.
        shader.UniformMatrix("projectionMatrix", capi.Render.CurrentProjectionMatrix);
        shader.UniformMatrix("modelViewMatrix", capi.Render.CameraMatrixOriginf);
        shader.Uniform("rgbaFogIn", capi.Render.FogColor);
        shader.Uniform("fogDensityIn", capi.Render.FogDensity);
        shader.Uniform("mistDensityIn", Math.Abs(capi.Ambient.BlendedFlatFogDensity));
        shader.Uniform("fogMinIn", capi.Render.FogMin);
        shader.Uniform("flatFogStart", capi.Ambient.BlendedFlatFogYPosForShader);
        shader.Uniform("flatFogDensity", 0.05f);
        shader.Uniform("fogAmountAmplifier", 15f);
        shader.Uniform("fogAlphaAmplifier", 7f);
        capi.Render.GlToggleBlend(true);

        var cameraPos = capi.World.Player.Entity.CameraPos;

        List<Footprint> visibleFootprints = new List<Footprint>();
        foreach (var kvp in footprints)
        {
            var fp = kvp.Value;
            if (fp.IsExpired)
            {
                // An expired print is removed from both the id map and the block index.
                footprints.TryRemove(kvp.Key, out var _);
                FootprintRenderer.RemoveFootprint(fp);
                continue;
            }
            if (!fp.Visible)
            {
                continue;
            }

            visibleFootprints.Add(fp);
        }

        int renderedCount = 0;

        // Grouping by texture lets each atlas be bound once per group instead of once per print.
        var groupedByTexture = visibleFootprints.GroupBy(fp => fp.Texture);

        float mistDensity = Math.Abs(capi.Ambient.BlendedFlatFogDensity);
        // Prints at or below this height get isInFog = 1. For example, SEA_LEVEL 110, FogMin 0.1
        // and mist 0.2 give 110 + 2 + 0.8 + 7 = 119.8.
        double fogBlockHeight = SEA_LEVEL + (2f + (8f * capi.Render.FogMin) + (35f * mistDensity));

        foreach (var group in groupedByTexture)
        {
            var textureId = TexturesManager.GetTexture(lowRes, group.Key);
            if (textureId == -1)
            {
                // World milliseconds are converted to seconds for the 600-second log throttle.
                double nowSec = capi.World.ElapsedMilliseconds / 1000f;
                if (!lastWarningTime.TryGetValue(group.Key, out var lastTime) || (nowSec - lastTime) > 600.0)
                {
                    capi.Logger.Error($"[FootprintRenderer] Texture for [{group.Key}] not found, skipping footprint rendering for this texture.");
                    lastWarningTime[group.Key] = nowSec;
                }
                continue;
            }

            capi.Render.BindTexture2d(textureId);

            foreach (var fp in group)
            {
                // The counter runs across all texture groups and counts prints that are later
                // skipped, so MaxVisibleFootprints caps attempts per frame. Once past the cap,
                // each later group increments it once and breaks.
                renderedCount++;
                if (renderedCount > Core.ConfigClient.MaxVisibleFootprints)
                {
                    break;
                }

                // Normalized UVs are cached on the print after the first success. Prints skipped
                // for missing coords or dimensions are retried on later frames.
                if (fp.TextureCoords == null)
                {
                    var coords = UVCoordStorage.GetCoords(fp, lowRes);
                    if (coords == null)
                    {
                        continue;
                    }

                    var dim = UVCoordStorage.GetImageDimension(lowRes, fp.Texture);
                    if (dim == null)
                    {
                        double nowSec = capi.World.ElapsedMilliseconds / 1000f;
                        if (!lastWarningTime.TryGetValue(group.Key, out var lastTime) || (nowSec - lastTime) > 600.0)
                        {
                            capi.Logger.Error($"[FootprintRenderer] Dimension for [{group.Key}] not found, skipping footprint rendering for this texture.");
                            lastWarningTime[group.Key] = nowSec;
                        }
                        continue;
                    }
                    else
                    {
                        var w = dim.Value.X;
                        var h = dim.Value.Y;
                        // Converts the stored atlas coordinates to normalized UVs using the atlas
                        // image's width and height.
                        fp.TextureCoords = UVCoordStorage.NormalizeUV(coords.Value, w, h);
                    }
                }

                if (fp.TextureCoords != null)
                {
                    var uv = fp.TextureCoords.Value;

                    // For left feet, the vertex shader mirrors u so one texture serves both feet.
                    shader.Uniform("flip", fp.LeftFoot ? 1 : 0);
                    shader.Uniform("isInFog", fp.Position.Y <= fogBlockHeight ? 1 : 0);
                    // The model-view matrix is the camera matrix with the camera at the origin, so
                    // positions are sent relative to the camera.
                    shader.Uniform("worldPos", new Vec3f(
                        (float)(fp.Position.X - cameraPos.X),
                        (float)(fp.Position.Y - cameraPos.Y),
                        (float)(fp.Position.Z - cameraPos.Z)));
                    shader.Uniform("yawDeg", fp.YawDeg);
                    shader.Uniform("sizeScale", fp.Size);
                    // The final alpha multiplies remaining life, sneak fade and the opacity
                    // setting. For example, 0.5 × 1 × 0.8 gives 0.4.
                    shader.Uniform("alphaMul", fp.RemainingLifeFraction * sneakFadeAlpha * Core.ConfigClient.FootprintOpacity);
                    shader.Uniform("uvMin", new Vec2f(uv.X, uv.Y));   // (u0, v0)
                    shader.Uniform("uvMax", new Vec2f(uv.Z, uv.W));   // (u1, v1)

                    capi.Render.RenderMesh(GetMeshRef(fp));
                }
            }
        }

        shader.Stop();
        // Blending is switched off again so later stages are not affected.
        capi.Render.GlToggleBlend(false);

    }

    /// <summary>
    /// Picks a quad from the texture's size type. For small prints, hare and raccoon variant 1 and
    /// bird, hedgehog and squirrel variant 0 use the 0.1 by 0.2 rectangle. Keep this mapping in
    /// step with GetDecalHalfSize.
    /// </summary>
    public MeshRef GetMeshRef(Footprint fp)
    {
        MeshRef? mesh;
        var type = UVCoordStorage.GetSizeTypeFromTexture(fp.Texture);
        switch (type)
        {
            case (int)ESizeType.Small:
                {
                    switch (fp.Texture)
                    {
                        case EPrintTexture.hare:
                        case EPrintTexture.raccoon:
                            {
                                if (fp.TextureIndex == 1)
                                {
                                    mesh = quadRef_small_rect;
                                }
                                else
                                {
                                    mesh = quadRef_small;
                                }
                                break;
                            }
                        case EPrintTexture.bird:
                        case EPrintTexture.hedgehog:
                        case EPrintTexture.squirrel:
                            {
                                if (fp.TextureIndex == 0)
                                {
                                    mesh = quadRef_small_rect;
                                }
                                else
                                {
                                    mesh = quadRef_small;
                                }
                                break;
                            }
                        default:
                            {
                                mesh = quadRef_small;
                                break;
                            }
                    }

                    break;
                }
            case (int)ESizeType.Large:
                mesh = quadRef_large;
                break;
            case (int)ESizeType.Medium:
            default:
                mesh = quadRef_medium;
                break;
        }

        return mesh;
    }

    /// <summary>
    /// Half-size of the decal in world units, accounting for non-square footprints.
    /// </summary>
    public static (double halfX, double halfZ) GetDecalHalfSize(EPrintTexture tex, int texIndex)
    {
        // Uses the same texture and variant rules as GetMeshRef, and returns half of the matching
        // quad's width and height.
        int sizeType = UVCoordStorage.GetSizeTypeFromTexture(tex);
        switch (sizeType)
        {
            case (int)ESizeType.Small:
            {
                bool isRect = false;
                switch (tex)
                {
                    case EPrintTexture.hare:
                    case EPrintTexture.raccoon:
                        isRect = texIndex == 1;
                        break;
                    case EPrintTexture.bird:
                    case EPrintTexture.hedgehog:
                    case EPrintTexture.squirrel:
                        isRect = texIndex == 0;
                        break;
                }
                if (isRect) return (0.05, 0.1);
                return (0.07, 0.07);
            }
            case (int)ESizeType.Large:
                return (0.165, 0.165);
            case (int)ESizeType.Medium:
            default:
                return (0.1, 0.1);
        }
    }

    public void Dispose()
    {
        // The block index is static and outlives this renderer, so it is emptied even during
        // shutdown; a later world in the same process is then not refused prints.
        footprintsByBlock.Clear();
        // During shutdown the event handlers, renderer and GPU objects are left as they are; only
        // the static index is cleared.
        if (capi.IsShuttingDown) return;

        capi.Event.ReloadShader -= LoadShader;
        capi.Event.ReloadTextures -= OnReloadTextures;
        // Renderer removal and deletion of the shader and meshes are queued to run on the main
        // thread.
        capi.Event.EnqueueMainThreadTask(() =>
        {
            capi.Event.UnregisterRenderer(this, _RenderStage);
            shader?.Dispose();
            capi.Render.DeleteMesh(quadRef_small);
            capi.Render.DeleteMesh(quadRef_small_rect);
            capi.Render.DeleteMesh(quadRef_medium);
            capi.Render.DeleteMesh(quadRef_large);
        }, "FootprintRendererCleanup");

        // The maps are emptied at once, before the queued cleanup task runs.
        footprints.Clear();
        lastWarningTime.Clear();
    }

    #region Shader stuff
    /// <summary>
    /// Disposes any previous program first, so repeated reloads do not pile up programs. It
    /// registers the program under a fixed name, compiles it, and returns true whatever the compile
    /// result.
    /// </summary>
    private bool LoadShader()
    {
        shader?.Dispose();
        shader = capi.Shader.NewShaderProgram();

        shader.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
        shader.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);

        shader.VertexShader.Code = VertexShaderCode();
        shader.FragmentShader.Code = FragmentShaderCode();

        capi.Shader.RegisterMemoryShaderProgram("footprintshader", shader);
        shader.Compile();

        return true;
    }

    /// <summary>
    /// The quad is scaled by sizeScale first. rotX then lays it flat from the XY plane onto the
    /// ground, and rotY turns it by yawDeg before the camera-relative worldPos is added. mix maps
    /// the quad's 0..1 UVs into the uvMin..uvMax sub-rectangle of the atlas, after the optional u
    /// mirror for left feet.
    /// </summary>
    private string VertexShaderCode()
    {
        return @"
            #version 330 core
            in vec3 vertex;
            in vec2 uvIn;

            uniform mat4 projectionMatrix;
            uniform mat4 modelViewMatrix;
            uniform vec3 worldPos;
            uniform float yawDeg;
            uniform float sizeScale;
            uniform int flip;
            uniform vec2 uvMin;
            uniform vec2 uvMax;

            out vec2 uv;

            void main() {
                float yaw = radians(yawDeg);
                mat3 rotY = mat3(
                    cos(yaw), 0.0, -sin(yaw),
                    0.0, 1.0, 0.0,
                    sin(yaw), 0.0, cos(yaw)
                );

                mat3 rotX = mat3(
                    1.0, 0.0, 0.0,
                    0.0, 0.0, -1.0,
                    0.0, 1.0, 0.0
                );

                vec3 v = rotY * (rotX * (vertex*  sizeScale));
                v += worldPos;

                gl_Position = projectionMatrix * modelViewMatrix * vec4(v, 1.0);

                vec2 localUV = uvIn;
                if (flip == 1) localUV.x = 1.0 - localUV.x; 

                uv = mix(uvMin, uvMax, localUV);
            }
            ";
    }

    /// <summary>
    /// Texels with alpha below 0.05 are discarded. Fog is applied only when fog density is at least
    /// 0.001 or mist is at least 0.1, and only for prints flagged isInFog. The density passed in is
    /// first clamped to at most 0.0007, then scaled by mist in applyFog. The fog amount both tints
    /// the colour and cuts alpha by fogAlphaAmplifier times that amount.
    /// </summary>
    private string FragmentShaderCode()
    {
        return @"
            #version 330 core
            in vec2 uv;
            out vec4 outColor;
            uniform sampler2D tex;
            uniform float alphaMul;

            uniform vec3 worldPos;
            uniform vec4 rgbaFogIn;
            uniform float fogMinIn;
            uniform float mistDensityIn;
            uniform float fogDensityIn;
            uniform float flatFogStart;
            uniform float flatFogDensity;

            uniform int isInFog;
            uniform float fogAmountAmplifier;
            uniform float fogAlphaAmplifier;


			float getFogLevel(vec3 worldPos, float fogMin, float fogDensity) {
	            float depth = length(worldPos.xyz);
	            float clampedDepth = min(250, depth);
	            float heightDiff = worldPos.y - flatFogStart;
	            float extraDistanceFog = max(-flatFogDensity * clampedDepth * (flatFogStart) / 60, 0); // div 60 was 160 before, at 160 thick flat fog looks broken when looking at trees
	            float distanceFog = 1 - 1 / exp(clampedDepth * fogDensity + extraDistanceFog);
	
	            float flatFog = 1 - 1 / exp(heightDiff * flatFogDensity); 
	
	            float val = max(flatFog, distanceFog);
	            float nearnessToPlayer = clamp((8-depth)/8, 0.0, 0.9);
	            val = max(min(0.04, val), val - nearnessToPlayer);
	
	            val += fogMin; 
		
	            return clamp(val * fogAmountAmplifier, 0.0, 1.0);
            }


            vec4 applyFog(vec3 worldPos, vec4 rgbaPixel, vec4 rgbaFog, float fogMin, float fogDensity) {
                if(isInFog == 0)
                    return rgbaPixel;

  
                if (mistDensityIn <= 0.1 && fogDensityIn <= 0.001)
                    fogDensity = fogDensity * clamp((mistDensityIn / 18), 1.3, 2);
                else if(mistDensityIn <= 0.1)
                    fogDensity = fogDensity / 1.5;
                else 
                    fogDensity = fogDensity * clamp((mistDensityIn / 14), 1.5, 2);

                float amount = getFogLevel(worldPos, fogMin, fogDensity);
                float aa = clamp(rgbaPixel.a * (rgbaFog.a - fogAlphaAmplifier * amount), 0.0, 1.0);
	            return vec4(mix(rgbaPixel.rgb, rgbaFog.rgb, amount), aa);
            }

			
            void main() {
                vec4 texColor = texture(tex, uv);
                if (texColor.a < 0.05) discard;
                vec4 color = vec4(texColor.rgb, texColor.a * alphaMul);

                if (fogDensityIn >= 0.001 || mistDensityIn >= 0.1)
	                outColor = applyFog(worldPos, color, rgbaFogIn, fogMinIn, clamp(fogDensityIn, 0.0, 0.0007));
                else
                    outColor = color;
            }
            ";
    }
    #endregion
}
