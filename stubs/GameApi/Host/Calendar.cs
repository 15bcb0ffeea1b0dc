// Stand-in for the host game's engine: game time, running SpeedOfTime game seconds per real second from the host's start hour.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GameApi.Host
{
    public class Calendar : IGameCalendar
    {
        private readonly World world;

        public Calendar(World world) { this.world = world; }

        public float HoursPerDay => 24;
        public long ElapsedSeconds => (long)(world.ElapsedMilliseconds / 1000.0 * world.Api.Host.SpeedOfTime);
        public double TotalHours => world.Api.Host.StartHours + ElapsedSeconds / 3600.0;
        public double TotalDays => TotalHours / HoursPerDay;
        public float HourOfDay => (float)(TotalHours % HoursPerDay);

        /// <summary>The sun is highest at noon (Y = 1) and lowest at midnight (Y = -1).</summary>
        public Vec3f GetSunPosition(Vec3d pos, double totalDays)
        {
            double angle = (totalDays % 1) * 2 * Math.PI;
            return new Vec3f((float)Math.Sin(angle), (float)-Math.Cos(angle), 0);
        }
    }
}
