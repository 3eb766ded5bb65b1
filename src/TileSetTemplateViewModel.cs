/*
 * Edits the row count, column count and overlaps of a tile-set template's tile layer. Every setter
 * does nothing when the value is unchanged. Otherwise it checks the value against bounds, throws
 * ValidationException when the value falls outside them, and writes it through to the tile layer
 * before raising change notification. The row and column maxima are derived from each other so
 * that rows times columns never exceeds TilesMax. Overlaps are limited to 0–80 percent.
 */
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class TileSetTemplateViewModel : ViewModelBase
    {
        #region Members

        private readonly ITileSetTemplate tileSetTemplate;

        #endregion Members

        #region Constructors

        public TileSetTemplateViewModel(ITileSetTemplate tileSetTemplate)
        {
            this.tileSetTemplate = tileSetTemplate;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Upper limit on the product of rows and columns.
        /// </summary>
        public static uint TilesMax { get { return 10000; } }

        public uint ColumnsMin { get { return 1; } }

        /// <summary>
        /// Integer division gives a cap that keeps the product within TilesMax. For example, with
        /// 30 rows the limit is 10000 / 30 = 333 columns, and 333 × 30 = 9990.
        /// </summary>
        public uint ColumnsMax { get { return TilesMax / Rows; } }

        public uint RowsMin { get { return 1; } }

        /// <summary>
        /// This works the same way as ColumnsMax: with 7 columns, up to 1428 rows are allowed.
        /// </summary>
        public uint RowsMax { get { return TilesMax / Columns; } }

        public Percentage OverlapMax { get { return new Percentage(80); } }

        public Percentage OverlapMin { get { return new Percentage(0); } }

        public uint Rows
        {
            get
            {
                return this.tileSetTemplate.TileLayer.Rows;
            }
            set
            {
                if (this.tileSetTemplate.TileLayer.Rows != value)
                {
                    // Bounds are checked against the current column count, so growing rows may
                    // require lowering columns first. An unchanged value skips validation
                    // entirely.
                    if (value > RowsMax || value < RowsMin)
                        throw new ValidationException(string.Format("Must be between {0} and {1}. Maximum tile count is {2}.", RowsMin, RowsMax, TilesMax));

                    this.tileSetTemplate.TileLayer.Rows = value;
                    OnPropertyChanged("Rows");
                }
            }
        }

        public uint Columns
        {
            get
            {
                return this.tileSetTemplate.TileLayer.Columns;
            }
            set
            {
                if (this.tileSetTemplate.TileLayer.Columns != value)
                {
                    if (value > ColumnsMax || value < ColumnsMin)
                        throw new ValidationException(string.Format("Must be between {0} and {1}. Maximum tile count is {2}.", ColumnsMin, ColumnsMax, TilesMax));

                    this.tileSetTemplate.TileLayer.Columns = value;
                    OnPropertyChanged("Columns");
                }
            }
        }

        public Percentage OverlapHorizontal
        {
            get
            {
                return this.tileSetTemplate.TileLayer.HorizontalOverlap.ToRendarioPercentage();
            }
            set
            {
                // The stored double is converted back to a Percentage so the equality and range
                // checks use Percentage comparisons.
                var currentValue = this.tileSetTemplate.TileLayer.HorizontalOverlap.ToRendarioPercentage();
                if (currentValue != value)
                {
                    if (value > OverlapMax || value < OverlapMin)
                        throw new ValidationException(string.Format("Must be between {0} and {1}", OverlapMin, OverlapMax));

                    this.tileSetTemplate.TileLayer.HorizontalOverlap = value.ToDouble();
                    OnPropertyChanged("OverlapHorizontal");
                }
            }
        }

        public Percentage OverlapVertical
        {
            get
            {
                return this.tileSetTemplate.TileLayer.VerticalOverlap.ToRendarioPercentage();
            }
            set
            {
                var currentValue = this.tileSetTemplate.TileLayer.VerticalOverlap.ToRendarioPercentage();
                if (currentValue != value)
                {
                    // Same 0–80 percent bounds as the horizontal overlap; the two overlaps are
                    // validated independently.
                    if (value > OverlapMax || value < OverlapMin)
                        throw new ValidationException(string.Format("Must be between {0} and {1}", OverlapMin, OverlapMax));

                    this.tileSetTemplate.TileLayer.VerticalOverlap = value.ToDouble();
                    OnPropertyChanged("OverlapVertical");
                }
            }
        }

        #endregion Properties
    }
}
