/*
 * Declares two enumerations: HistoryCode, with seven broad categories, and HistorySubcode, with
 * the specific operation kinds. Every member has an explicit number starting at zero, so
 * reordering members does not change their values.
 */
namespace pfslib
{
    #region History Code
    /// <summary>
    /// Each value's number is set explicitly. The trailing comments list the kinds of item that
    /// category covers.
    /// </summary>
    public enum HistoryCode
    {
        Add = 0,  // obj, unit, stream, port, property, owner
        Move = 1,  // unit, group, stream
        Group = 2,  // group, tail
        Connect = 3,
        Change = 4,
        IconLib = 5,
        Execute = 6
    }
    #endregion

    #region History Subcode
    /// <summary>
    /// The numbers run from 0 to 42 with no gaps, so a stored number maps back to exactly one
    /// member.
    /// </summary>
    public enum HistorySubcode
    {
        Add = 0,
        Insert = 1,
        Delete = 2,
        Change = 3,
        Rename = 4,
        Move = 5,
        MoveLabel = 6,
        MoveConnection = 7,
        MoveAttachment = 8,  // Move text and label
        Reroute = 9,
        Align = 10,
        RotateLeft = 11,
        RotateRight = 12,
        FlipX = 13,
        FlipY = 14,
        Rotate180 = 15,
        Scale = 16,
        Resize = 17,
        Group = 18,
        Ungroup = 19,
        GroupBegin = 20,
        GroupBegin2 = 21,
        GroupEnd = 22,
        Connect = 23,
        Disconnect = 24,
        Split = 25,
        Merge = 26,
        Branch = 27,
        Property = 28,
        Owner = 29,
        ChangeGroup = 30,
        ChangeGroupLabel = 31,
        AddLabel = 32,
        ChangeOwner = 33,
        ChangeText = 34,
        UseDefault = 35,
        ChangeLevel = 36,
        MoveText = 37,
        ChangeIcon = 38,
        ClearDisplayName = 39,
        ChangeSplitStreams = 40,
        SplitStreamPosition = 41,
        Menu = 42,
    }
    #endregion
}
