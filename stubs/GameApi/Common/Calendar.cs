// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IGameCalendar
    {
        float HoursPerDay { get; }
        double TotalHours { get; }
        double TotalDays { get; }
        float HourOfDay { get; }
        long ElapsedSeconds { get; }
        Vec3f GetSunPosition(Vec3d pos, double totalDays);
    }
}
