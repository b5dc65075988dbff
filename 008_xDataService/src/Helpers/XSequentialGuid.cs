/*
 * Produces a sequence of GUIDs from a random start, each Next call adding one to the stored value;
 * GetCurrentGuid reads the latest without advancing.
 */
using xDataService.Interfaces;
using System;

namespace xDataService.Helpers
{
    public class XSequentialGuid : IXSequentialGuid
    {
        private Guid currentGuid;

        private static int[] sqlOrderMap;
        private static int[] SQLORDERMAP
        {
            get
            {
                if (sqlOrderMap == null)
                {
                    sqlOrderMap = new[] { 3, 2, 1, 0, 5, 4, 7, 6, 9, 8, 15, 14, 13, 12, 11, 10 };
                }
                return sqlOrderMap;
            }
        }

        public XSequentialGuid()
        {
            this.currentGuid = Guid.NewGuid();
        }

        public Guid GetCurrentGuid()
        {
            return this.currentGuid;
        }

        public Guid Next()
        {
            byte[] guidAsBytes = currentGuid.ToByteArray();

            for (int i = 0; i < 16; i++)
            {
                // Map order sets significance: byte 3 changes first, byte 10 last.
                int j = SQLORDERMAP[i];
                guidAsBytes[j]++;
                // Stop unless the byte wrapped from 255 to 0, which carries into the next mapped
                // byte.
                if (guidAsBytes[j] != 0) break;
            }
            this.currentGuid = new Guid(guidAsBytes);

            return this.currentGuid;
        }
    }
}
