namespace ZallaRia
{
    /// <summary>Alignment of the anchored bar relative to the left/right edge of a bar.</summary>
    public enum BarAlign
    {
        Left,
        Right,
        Center,
        CenterSplit
    }

    public enum GexLadderMetric
    {
        Volume,
        OpenInterest
    }

    /// <summary>Represents the panel corner where the info box is placed.</summary>
    public enum InfoBoxPosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
    }

    /// <summary>Alignment of the level start anchor on the chart.</summary>
    public enum LabelAnchor
    {
        Left,
        Right
    }

    /// <summary>Alignment of the Price Tag on the price axis (Y-axis).</summary>
    public enum PriceTagPosition
    {
        Left,
        Center,
        Right
    }

    /// <summary>
    /// Members are numbered by declaration order, so reordering or inserting shifts their values.
    /// </summary>
    public enum ExpiryPeriod
    {
        /// <summary>
        /// Zero is numbered 0, so it is the default of an unset ExpiryPeriod.
        /// </summary>
        Zero,
        NextExpiry,
        Full,
        ZENNETRACombined
    }
}
