namespace CyriBex.Farming
{
    // A Pickable's picked-time stamp.
    public static class PickStamp
    {
        /// <summary>
        /// Prefers the ZDO stamp once it holds a real time.
        /// </summary>
        public static long Sync(long zdoTicks, long fieldTicks)
        {
            // 0 and 1 are "unrecorded"; keep the field.
            return zdoTicks > 1 ? zdoTicks : fieldTicks;
        }
    }
}
