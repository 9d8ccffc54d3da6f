using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace CSTiger
{
    /// <summary>
    /// Provides the mechanism for querying a Tiger
    /// flat-file database.
    /// </summary>
    public class TigerLookup : IDisposable
    {
        /// <summary>
        /// Bits of the per-record flag byte. Each set bit means a delta-coded field follows, in the
        /// fixed order the decoder reads them.
        /// </summary>
        private enum Flags : byte
        {
            FLAG_PMSA       = 0x80,  /**< PMSA record is next            */
            FLAG_PLUS4      = 0x40,  /**< Plus 4 record is next          */
            FLAG_BLOCK      = 0x20,  /**< Block record is next           */
            FLAG_LATLONG    = 0x10,  /**< Latitude, longtitude records   */
            FLAG_TRACT      = 0x08,  /**< Tract record is next           */
            FLAG_CMSA       = 0x04,  /**< CMSA record is next            */
            FLAG_SIDE       = 0x03   /**< L, R, Both, or Unknown         */
        };

        /// <summary>
        /// Indexed by the two FLAG_SIDE bits, so it must keep exactly four entries.
        /// </summary>
        private static byte[] sideText = { 82, 76, 66, 32 };

        private BinaryReader brIdx;
        private BinaryReader brLcd;
        private FileStream fDat;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="tigerPath">
        /// Path to the tiger data files; will append the
        /// filenames for the fils that are opened.
        /// </param>
        public TigerLookup(string tigerPath)
        {
            // The path is joined by plain concatenation, so tigerPath needs its own trailing
            // separator.
            brIdx = new BinaryReader(File.OpenRead(tigerPath + "tiger.idx"));
            brLcd = new BinaryReader(File.OpenRead(tigerPath + "LCD"));
            fDat = File.OpenRead(tigerPath + "tiger.dat");
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~TigerLookup()
        {
            brIdx?.BaseStream.Dispose();
            brLcd?.BaseStream.Dispose();
            fDat?.Dispose();
        }

        /// <summary>
        /// Closes the three data files now instead of at finalization.
        /// </summary>
        public void Dispose()
        {
            brIdx.BaseStream.Dispose();
            brLcd.BaseStream.Dispose();
            fDat.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This function is the meat of the Tiger
        /// database compression scheme.  You'll notice
        /// that it is passed as reference - updates to the
        /// 'pos' and 'buf' arguments are reflected by the
        /// calling function.
        /// </summary>
        /// <param name="buf">Buffer of bytes read from the Tiger database.</param>
        /// <param name="pos">Next read position within buf.</param>
        /// <param name="_base">The low 16/32 bits from the previous record read.</param>
        /// <returns></returns>
        private static int Reconstruct(ref byte[] buf, ref int pos, int _base)
        {
            // Header byte: bits 0-3 hold the low value bits, bits 4-6 count the extra bytes that
            // follow, and bit 7 is the sign.
            int retVal = buf[pos] & 0x0F;
            int byteCount = (buf[pos] >> 4) & 0x07;

            for (int i = 1; i <= byteCount; i++)
            {
                // Extra byte i fills bits (8i-4) and up. Header 0x15 followed by 0x02 gives 5 | (2
                // << 4) = 37.
                retVal |= buf[pos + i] << (i * 8) - 4;
            }

            if ((buf[pos] & 0x80) != 0)
            {
                // The sign applies to the whole delta. Header 0x95 followed by 0x02 gives -37.
                retVal = -retVal;
            }

            // Skips the header and its extra bytes, so the caller's pos lands on the next encoded
            // field.
            pos = pos + (byteCount + 1);

            // Values are stored as differences from the field's previous value. With base 1000 and
            // delta 37 the result is 1037.
            return _base + retVal;
        }

        /// <summary>
        /// Swaps the byte order of a 16-bit value.
        /// </summary>
        /// <param name="x">key to swap.</param>
        /// <returns>The key in the opposite endianness.</returns>
        private static ushort SwapEndian(ushort x)
        {
            return (ushort)(((x << 8) & 0xFF00) | ((x >> 8) & 0xFF));
        }

        /// <summary>
        /// Swaps the byte order of a 32-bit value.
        /// </summary>
        /// <param name="x">key to swap.</param>
        /// <returns>The key in the opposite endianness.</returns>
        private static uint SwapEndian(uint x)
        {
            return ((x << 24) & 0xFF000000) |
                    ((x << 8) & 0x00FF0000) |
                    ((x >> 24) & 0x000000FF) |
                    ((x >> 8) & 0x0000FF00);
        }

        /// <summary>
        /// Three-way compare of two LCD keys.
        /// </summary>
        /// <param name="key">LCD entry to compare from file.</param>
        /// <param name="target">Zip+4 to compare with the current LCD entry.</param>
        /// <returns>
        /// 1 if key is greater than target.
        /// 0 if key is equal to target.
        /// -1 if key is less than target.
        /// </returns>
        private int CompareLcd(uint key, uint target)
        {
            if (key < target) return -1;
            if (key > target) return 1;
            return 0;
        }

        /// <summary>
        /// This search stops with the first equal record it meets.  IE: It 
        /// doesn't care if there are duplicates or not.
        /// </summary>
        /// <param name="key">LCD key to search for.</param>
        /// <param name="answer">Return Zip+4 (plus4) if key is found.</param>
        /// <param name="recCount">The number of Head records in the LCD file.</param>
        /// <returns>
        /// True of the LCD key is found.  False otherwise.
        /// </returns>
        private bool FileBSearch(uint key, ref ushort answer, int recCount)
        {
            // LCD entries are 6 bytes each: a 4-byte big-endian key, then a 2-byte big-endian
            // plus4. delta is the direction of the next step, starting forward from entry 0.
            int delta = 1;
            int cmp, where, offset;
            where = 0;
            offset = recCount / 2;
            uint lcdkey;

            // halve the step toward the key
            while (offset > 4)
            {
                where += (offset * delta);
                // Jump phase: moves by a halving stride toward the key until the stride is 4 or
                // less.
                brLcd.BaseStream.Seek(where * 6, SeekOrigin.Begin);
                lcdkey = SwapEndian(brLcd.ReadUInt32());
                // 1 means the key lies after this entry, -1 means before it. The next jump and the
                // linear walk go that way.
                delta = CompareLcd(key, lcdkey);
                if (delta == 0)
                {
                    answer = SwapEndian(brLcd.ReadUInt16());
                    return true;
                }
                offset /= 2;
            }

            // Linear phase: steps one entry at a time in the last direction, staying inside the
            // file.
            while ((where >= 0) && (where < recCount))
            {
                brLcd.BaseStream.Seek(where * 6, SeekOrigin.Begin);
                lcdkey = SwapEndian(brLcd.ReadUInt32());
                cmp = CompareLcd(key, lcdkey);
                if (cmp == 0)
                {
                    answer = SwapEndian(brLcd.ReadUInt16());
                    return true;
                }
                // The comparison flipped, so the key lies between two neighbouring entries and is
                // absent.
                if (cmp != delta)
                {
                    return false;
                }
                where += delta;
            }

            return false;
        }

        /// <summary>
        /// Maps a Zip+4 to its plus4 through the LCD file.
        /// </summary>
        /// <param name="zip">Zip5 portion of a Zip+4.</param>
        /// <param name="plus4">Plus 4 portion of a Zip+4.</param>
        /// <returns>
        /// The plus4 found in the LCD file, or the passed
        /// plus4 if the key is not found.
        /// </returns>
        private ushort LcdLookup(uint zip, ushort plus4)
        {
            // Packs the nine digits into one number. ZIP 12345 with plus4 6789 gives key
            // 123456789, which stays below uint.MaxValue.
            uint key = zip * 10000 + plus4;
            ushort answer = 0;

            // The entry count is the file length divided by the 6-byte entry size.
            if (FileBSearch(key, ref answer, (int)brLcd.BaseStream.Length / 6))
            {
                return answer;
            }

            return plus4;
        }

        /// <summary>
        /// Retrieve a Tiger data set list matching the
        /// passed 5+4 character Zip+4 string.
        /// </summary>
        /// <param name="zipPlus4">
        /// Zip+4 string.
        /// </param>
        /// <returns>
        /// A list of matches found.
        /// </returns>
        public List<TigerRec_t> Lookup(string zipPlus4)
        {
            // Parse and Substring errors here occur outside the try in the other overload, so they
            // reach the caller.
            uint zip = uint.Parse(zipPlus4.Substring(0, 5));
            ushort plus4 = ushort.Parse(zipPlus4.Substring(5));
            return Lookup(zip, plus4);
        }
        
        /// <summary>
        /// Look up a Zip+4 in the Tiger database.
        /// </summary>
        /// <param name="zip">
        /// Zip5/other-5 digit portion of a Zip+4.
        /// May be preceeded by leading 0's.
        /// </param>
        /// <param name="plus4">
        /// Plus 4 / other 4 digit portion of a Zip+4
        /// May be preceeded by leading 0's.
        /// </param>
        /// <returns>
        /// A list of matches (empty list if no results)
        /// found with "Zip+4".  The list comprises exact
        /// matches, then first on the list for a match to
        /// Zip+2, then first on the list for a match to
        /// Zip5.
        /// </returns>
        public List<TigerRec_t> Lookup(uint zip, ushort plus4)
        {
            List<TigerRec_t> results = new List<TigerRec_t>();

            TigerRec_t newRec = null;
            TigerRec_t zip5 = null, zip7 = null;
            byte[] buf;
            byte flag;
            int pos, bytesRead;

            bool zip5Found = false;
            bool zip7Found = false;

            try
            {
                // First grab the "correct" plus4 from the LCD
                plus4 = LcdLookup(zip, plus4);

                // The index holds 8 bytes per ZIP: a 4-byte offset into tiger.dat, then a 4-byte
                // byte length of that ZIP's records.
                brIdx.BaseStream.Seek((zip * 8), SeekOrigin.Begin);
                int seekPos = brIdx.ReadInt32();
                bytesRead = brIdx.ReadInt32();

                // no bytes?  not found.
                if (bytesRead == 0) return results;

                // else, read some bytes
                buf = new byte[bytesRead];
                fDat.Seek(seekPos, SeekOrigin.Begin);
                fDat.Read(buf, 0, bytesRead);

                // One working record is reused for the whole ZIP. Fields missing from a record's
                // flags keep the previous record's values, and present ones are deltas from them.
                newRec = new TigerRec_t();

                for (pos = 0; pos < bytesRead; /* inner loop breaks */ )
                {
                    // The flag byte is read first, and the fields must be read in this order,
                    // because each Reconstruct call advances pos past its own bytes.
                    flag = buf[pos++];
                    newRec.side = sideText[flag & (byte)Flags.FLAG_SIDE];

                    if ((flag & (byte)Flags.FLAG_PLUS4) != 0)
                        newRec.plus4 = (ushort)Reconstruct(ref buf, ref pos, newRec.plus4);

                    if ((flag & (byte)Flags.FLAG_BLOCK) != 0)
                        newRec.block = (ushort)Reconstruct(ref buf, ref pos, newRec.block);

                    if ((flag & (byte)Flags.FLAG_TRACT) != 0)
                        newRec.tract = Reconstruct(ref buf, ref pos, newRec.tract);

                    if ((flag & (byte)Flags.FLAG_CMSA) != 0)
                        newRec.cmsa = (ushort)Reconstruct(ref buf, ref pos, newRec.cmsa);

                    if ((flag & (byte)Flags.FLAG_PMSA) != 0)
                        newRec.pmsa = (ushort)Reconstruct(ref buf, ref pos, newRec.pmsa);

                    if ((flag & (byte)Flags.FLAG_LATLONG) != 0)
                    {
                        newRec.latFrom = Reconstruct(ref buf, ref pos, newRec.latFrom);
                        newRec.lonFrom = Reconstruct(ref buf, ref pos, newRec.lonFrom);
                        // The To coordinates are deltas from this record's new From values, not
                        // from the previous To values.
                        newRec.latTo = Reconstruct(ref buf, ref pos, newRec.latFrom);
                        newRec.lonTo = Reconstruct(ref buf, ref pos, newRec.lonFrom);
                    }

                    // unpack the original latitude & longitude texts from the from fields
                    char latSign = '+';
                    char lonSign = '+';
                    int lat = newRec.latFrom;
                    int lon = newRec.lonFrom;

                    if (lat < 0)
                    {
                        latSign = '-';
                        lat *= -1;
                    }

                    if (lon < 0)
                    {
                        lonSign = '-';
                        lon *= -1;
                    }

                    // Zero-padded to nine digits. Latitude 40123456 gives "040123456", which
                    // becomes "+040.123456".
                    string latText = lat.ToString("D9");
                    string lonText = lon.ToString("D9");

                    newRec.latitude = latSign + latText.Substring(0, 3) + "." + latText.Substring(3);
                    newRec.longitude = lonSign + lonText.Substring(0, 3) + "." + lonText.Substring(3);

                    // Record the first Zip5 record
                    if (zip5Found == false)
                    {
                        zip5Found = true;
                        // The ZIP fallback is the very first decoded record, whatever its plus4.
                        zip5 = new TigerRec_t(newRec);
                    }

                    // Record the first Zip7/plus2 match, store it if no other results are found
                    if (zip7Found == false && (newRec.plus4 / 100) == (plus4 / 100))
                    {
                        zip7Found = true;
                        zip7 = new TigerRec_t(newRec);
                        zip7.level = TigerRec_t.Level.zip7;
                    }

                    if (newRec.plus4 == plus4)
                    {
                        newRec.level = TigerRec_t.Level.zip9;
                        results.Add(new TigerRec_t(newRec));
                        // Exact matches can repeat, so scanning goes on to collect every one.
                        continue;
                    }

                    // Relies on records being in ascending plus4 order: once a plus4 passes the
                    // target, no exact match can follow.
                    if (newRec.plus4 > plus4) break;
                }

                // Fallbacks are used only when no exact match exists. A ZIP+2 match beats the
                // first ZIP record.
                if (results.Count == 0)
                {
                    if (zip7Found)
                    {
                        results.Add(zip7);
                    }
                    else if (zip5Found)
                    {
                        results.Add(zip5);
                    }
                }
            }
            catch
            {
                // Any failure during lookup or decoding returns whatever records were collected up
                // to that point, possibly none.
                return results;
            }

            return results;
        }
    }
}
