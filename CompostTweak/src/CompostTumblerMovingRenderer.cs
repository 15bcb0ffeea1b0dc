/*
 * Draws the tumbler's moving parts as a separate client mesh at a given crank angle. The mesh is
 * built from the moving shape, turned by the shared rotation helpers, and rebuilt only when the
 * angle changes. The renderer registers itself for the opaque stage on construction, and Dispose
 * unregisters it and frees the mesh.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace CompostTweak;

public partial class BlockEntityCompostTumbler
{
    private sealed partial class CompostTumblerMovingRenderer : IRenderer, IDisposable
    {
        private readonly ICoreClientAPI capi;
        private readonly BlockEntityCompostTumbler tumbler;
        private MultiTextureMeshRef? meshRef;
        private bool disposed;
        /// <summary>
        /// NaN makes the first comparison in SetAngleDegrees false, so the first call always builds
        /// a mesh.
        /// </summary>
        private float angleDegrees = float.NaN;

        public CompostTumblerMovingRenderer(ICoreClientAPI capi, BlockEntityCompostTumbler tumbler)
        {
            this.capi = capi;
            this.tumbler = tumbler;
            capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, BlockEntityCompostTumbler.TumblerInventoryClassName);
            SetAngleDegrees(0);
        }

        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        public void SetAngleDegrees(float angle)
        {
            // Normalized to the 0 to 360 range: 720 becomes 0 and -30 becomes 330.
            angle %= 360f;
            if (angle < 0)
            {
                angle += 360f;
            }

            // Changes under 0.1 degrees are skipped while a live mesh exists, which avoids
            // rebuilding every tick.
            if (Math.Abs(angle - angleDegrees) < 0.1f && meshRef is { Disposed: false })
            {
                return;
            }

            angleDegrees = angle;
            RebuildMesh(angleDegrees);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
            meshRef?.Dispose();
            meshRef = null;
        }

        /// <summary>
        /// Each rebuild clones the loaded shape before filtering and rotating, and tesselates with
        /// the block's own textures and rotation.
        /// </summary>
        private void RebuildMesh(float angle)
        {
            if (disposed || tumbler.Block == null)
            {
                return;
            }

            var shape = Shape.TryGet(capi, BlockEntityCompostTumbler.MovingShapeLocation);
            if (shape == null)
            {
                capi.Logger.Warning("[CompostTweak] Could not load compost tumbler moving shape at {0}.", BlockEntityCompostTumbler.MovingShapeLocation);
                return;
            }

            var movingShape = shape.Clone();
            movingShape.Elements = BlockEntityCompostTumbler.FilterShapeElements(movingShape.Elements, BlockEntityCompostTumbler.IsMovingElement);
            if (movingShape.Elements.Length == 0)
            {
                capi.Logger.Warning("[CompostTweak] Compost tumbler moving shape loaded, but no moving elements were found.");
                return;
            }

            BlockEntityCompostTumbler.ApplyCrankRotation(movingShape.Elements, angle);
            var textureSource = capi.Tesselator.GetTextureSource(tumbler.Block);
            capi.Tesselator.TesselateShape("composttumbler-moving", movingShape, out var meshData, textureSource, tumbler.Block.Shape.RotateXYZCopy);

            // The new mesh is uploaded before the old one is freed, so a valid mesh exists
            // throughout the swap.
            var oldMeshRef = meshRef;
            meshRef = capi.Render.UploadMultiTextureMesh(meshData);
            oldMeshRef?.Dispose();
        }
    }
}
