using System.Linq;

namespace CSTiger
{
    /// <summary>
    /// Tiger record results structure.
    /// </summary>
    public class TigerRec_t
    {
        /// <summary>
        /// Signed latitude text built from latFrom
        /// of the record.
        /// </summary>
        public string latitude;

        /// <summary>
        /// Signed longitude text built from lonFrom
        /// of the record.
        /// </summary>
        public string longitude;

        // Fields decoded from the record

        public ushort   plus4;
        /// <summary>
        /// From/To coordinates are signed integers with six implied decimal places; the latitude
        /// and longitude texts put the point after the first three of nine digits.
        /// </summary>
        public int      latFrom;
        public int      lonFrom;
        public int      latTo;
        public int      lonTo;
        public ushort   pmsa;
        public ushort   cmsa;
        public int      tract;
        public ushort   block;   
        public byte     side;

        public Level    level;

        /// <summary>
        /// Ranks how closely a returned record matched the request, from the full ZIP+4 (zip9) down
        /// to the ZIP alone (zip5).
        /// </summary>
        public enum Level : byte
        {
            zip9 = 1,
            zip7 = 2,
            zip5 = 3
        }

        /// <summary>
        /// Field-by-field copy, so a stored result keeps its values while the decoder goes on
        /// changing its single working record.
        /// </summary>
        public TigerRec_t(TigerRec_t rec)
        {
            this.latitude   = rec.latitude;
            this.longitude  = rec.longitude;
            this.plus4      = rec.plus4;
            this.latFrom    = rec.latFrom;
            this.lonFrom    = rec.lonFrom;
            this.latTo      = rec.latTo;
            this.lonTo      = rec.lonTo;
            this.pmsa       = rec.pmsa;
            this.cmsa       = rec.cmsa;
            this.tract      = rec.tract;
            this.block      = rec.block;
            this.side       = rec.side;
            this.level      = rec.level;
        }
        public TigerRec_t()
        {
            plus4 = pmsa = cmsa = block = 0;
            latFrom = lonFrom = latTo = lonTo = tract = 0;
            side = 0;
            // Defaults to zip5 so that the first record, copied as the ZIP fallback, is already
            // tagged at that level.
            level = Level.zip5;
        }
    }
}
