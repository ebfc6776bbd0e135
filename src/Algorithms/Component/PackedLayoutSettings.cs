namespace i2.NuGraph.Layout.Algorithms.Component
{
    /// <summary>
    /// Specifies a packing mode.
    /// </summary>
    public enum PackMode
    {
        Row,
        Column,
        Packed
    }
    /// <summary>
    /// Specifies the packing ratio format.
    /// </summary>
    public enum PackFormat
    {
        Square,
        Portrait,
        Landscape,
        Custom
    }

    /// <summary>
    /// Represents settings that control packed layouts.
    /// </summary>
    public class PackedLayoutSettings
    {
        #region Fields

        PackMode mPackMode;
        PackFormat mPackFormat;
        double mAspectRatio;
        double mOffset;

        #endregion

        #region Constructors

        /// <overloads>
        /// Initializes a new instance of the PackedLayoutSettings class.
        /// </overloads>
        /// <summary>
        /// Initializes a new instance of the PackedLayoutSettings class.
        /// </summary>
        public PackedLayoutSettings()
        {
            // The defaults are row packing, a square format, an aspect ratio of 1.0 and an 80-unit
            // gap between blocks.
            mPackMode = PackMode.Row;
            mPackFormat = PackFormat.Square;
            mAspectRatio = 1.0;
            mOffset = 80.0;
        }

        /// <summary>
        /// Initializes a new instance of the PackedLayoutSettings class using the
        /// specified PackedLayoutSettings instance.
        /// </summary>
        /// <param name="settings">The <see cref="PackedLayoutSettings"/> object to copy
        /// settings from.</param>
        public PackedLayoutSettings(PackedLayoutSettings settings)
        {
            // This copies values field by field, so changing the copy afterwards does not affect
            // the source. Passing a null settings argument throws a NullReferenceException.
            mPackMode = settings.PackMode;
            mPackFormat = settings.PackFormat;
            mAspectRatio = settings.AspectRatio;
            mOffset = settings.Offset;
        }

        #endregion

        #region...  Properties  ...

        /// <summary>
        /// Gets or sets the packing mode.
        /// </summary>
        /// <value>
        /// One of <see cref="PackMode.Row"/>, <see cref="PackMode.Column"/>, or
        /// <see cref="PackMode.Packed"/>.</value>
        public PackMode PackMode
        {
            get { return mPackMode; }
            set { mPackMode = value; }
        }
        /// <summary>
        /// Gets or sets the packing ratio format.
        /// </summary>
        /// <value>
        /// One of <see cref="PackFormat.Square"/>, <see cref="PackFormat.Portrait"/>,
        /// <see cref="PackFormat.Landscape"/>, or <see cref="PackFormat.Custom"/>.
        /// </value>
        public PackFormat PackFormat
        {
            get { return mPackFormat; }
            set { mPackFormat = value; }
        }
        /// <summary>
        /// Gets or sets the custom packing aspect ratio.
        /// </summary>
        /// <value>
        /// The packing aspect ratio.
        /// </value>
        public double AspectRatio
        {
            // The value is stored regardless of PackFormat. The summary describes it as the custom
            // ratio, but nothing here checks it for zero or negative values.
            get { return mAspectRatio; }
            set { mAspectRatio = value; }
        }
        /// <summary>
        /// Gets or sets the offset used when packing.
        /// </summary>
        /// <value>
        /// The packing offset.
        /// </value>
        /// <remarks>
        /// This offset is the horizontal and vertical gap separating laid out blocks.
        /// </remarks>
        public double Offset
        {
            // The same gap is used both horizontally and vertically. Nothing here rejects a
            // negative value.
            get { return mOffset; }
            set { mOffset = value; }
        }

        #endregion
    }
}
