// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
        public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;
    }

    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }
}
