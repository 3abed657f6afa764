namespace NordeTo
{
    public static class ComDevice
    {
        /// <summary>
        /// The common step between a receipt's header and its lines: a receipt sent with no
        /// lines gets an empty list of lines, so the drivers' loop over them runs no line. The
        /// three flags are the caller's; this layer does nothing more for them.
        /// </summary>
        public static void PostCheck(Unit.DataCommand DataCommand, Unit Unit, bool Flag1 = false, bool Flag2 = false, bool Flag3 = false)
        {
            if (DataCommand.CheckStrings == null)
                DataCommand.CheckStrings = new Unit.DataCommand.CheckString[0];
        }
    }
}
