namespace ZalriVia
{
    /// <summary>
    /// The move that FormMain asks of FormProgram, and whether the sensor moved.
    /// </summary>
    public class ProgramParameters
    {
        public ulong serialNumber = 0;
        public ZalriViaModule currentType = ZalriViaModule.None;
        public ZalriViaModule newType = ZalriViaModule.None;
        public ZalriViaRfChannel currentChannel = ZalriViaRfChannel.Channel1;
        public ZalriViaRfChannel newChannel = ZalriViaRfChannel.Channel1;

        public bool moved = false;
    }
}
