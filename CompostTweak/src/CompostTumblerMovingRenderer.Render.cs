/*
 * Each frame this draws the tumbler's moving-parts mesh with the prepared standard shader. The
 * mesh is placed at the tumbler's position minus the camera position, and the view matrix is the
 * camera-at-origin one, so the two offsets match.
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace CompostTweak;

public partial class BlockEntityCompostTumbler
{
    private sealed partial class CompostTumblerMovingRenderer
    {
        private readonly Matrixf modelMatrix = new();

        /// <summary>
        /// Draws the moving parts at the tumbler, relative to the camera, with the standard block shader.
        /// </summary>
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (disposed || meshRef is not { Disposed: false })
            {
                return;
            }

            var pos = tumbler.Pos;
            var camera = capi.World.Player.Entity.CameraPos;
            var shader = capi.Render.PreparedStandardShader(pos.X, pos.Y, pos.Z);
            // The model matrix holds only the offset from camera to block. For example, a block at
            // X 100 seen from a camera at X 98.5 is translated by 1.5.
            shader.ModelMatrix = modelMatrix.Identity().Translate(pos.X - camera.X, pos.Y - camera.Y, pos.Z - camera.Z).Values;
            shader.ViewMatrix = capi.Render.CameraMatrixOriginf;
            shader.ProjectionMatrix = capi.Render.CurrentProjectionMatrix;
            capi.Render.RenderMultiTextureMesh(meshRef);
            shader.Stop();
        }
    }
}
