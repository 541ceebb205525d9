namespace JalsaVia.Services
{
    /// <summary>Reachability memory of one device, persisted by DeviceLocationStore.</summary>
    public class DeviceLocationState
    {
        public bool OtherLocation { get; set; }
        public bool EverReached { get; set; }
        public int ConsecutiveUnreachable { get; set; }
    }

    /// <summary>
    /// Decides when a device belongs to another location: only a device never
    /// reached from this PC, after <see cref="OtherLocationThreshold"/> misses in a row.
    /// </summary>
    public static class DeviceLocationPolicy
    {
        public const int OtherLocationThreshold = 3;

        public static void Apply(DeviceLocationState state, bool reached, bool unreachable)
        {
            if (reached)
            {
                state.EverReached = true;
                state.ConsecutiveUnreachable = 0;
                state.OtherLocation = false;
                return;
            }
            if (!unreachable)
                return;

            state.ConsecutiveUnreachable++;
            if (!state.EverReached && state.ConsecutiveUnreachable >= OtherLocationThreshold)
                state.OtherLocation = true;
        }
    }
}
