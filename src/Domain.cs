using System.Drawing;

namespace ZallaRia
{
    /// <summary>Visual properties resolved for a single key level line.</summary>
    internal struct LevelVisuals
    {
        /// <summary>
        /// Nothing here bounds Alpha or Width; any int is accepted.
        /// </summary>
        public int Alpha;
        public int Width;
        public bool IsDashed;
        public string Label;
        public string LabelCompact;
        public Color LabelColor;
    }
}
