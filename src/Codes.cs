namespace pfslib
{
    /// <summary>
    /// Codes read from backup and XML streams. PhaseType is m_phase; StreamType is the terminal
    /// side a loaded stream gets (the StreamTerminal values); CornerType is the icon modifier a
    /// route segment gives the stream icon, named after the side the flow enters.
    /// </summary>
    public static class ScanState
    {
        public enum PhaseType { VAPOR = 1, LIQUID = 2, MIXED = 3 }
        public enum StreamType { INFORMATION = 1, MATERIAL = 2, CONTROLSIGNAL = 3 }
        public enum CornerType { LEFT = 0, RIGHT = 1, DOWN = 3, UP = 4 }
    }

    /// <summary>
    /// The bits of Stream.m_nTerminal: a terminal on the inlet side, the outlet side or both.
    /// </summary>
    public enum StreamTerminal { NOTERMINAL = 0, IN = 1, OUT = 2, BOTH = 3 }

    /// <summary>
    /// Stream.m_nStrClass codes: 0 material, 1 heat, 2 work, 3 information (signal).
    /// </summary>
    public enum StreamClass { INFORMATION = 3 }

    /// <summary>
    /// The modify codes of Block.Modify.
    /// </summary>
    public enum IconModify { RotateRight = 0, RotateLeft = 1, FlipX = 2, FlipY = 3, Rotate180 = 4 }
}
