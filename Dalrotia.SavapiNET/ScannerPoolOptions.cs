/*
 * Makes several scanners' options act as one: reads come from the first scanner's options, and
 * writes go to every scanner in list order. Both throw ArgumentException when the list is null or
 * empty.
 */
using System;
using System.Collections.Generic;

namespace Dalrotia.SavapiNET
{
    public class ScannerPoolOptions : SavapiOptions
    {
        private List<SavapiOptions> scannerOptions;

        public ScannerPoolOptions(List<SavapiOptions> scannerOptions)
        {
            this.scannerOptions = scannerOptions;
        }

        internal override string SavapiGetString(Options option, uint initialBufferSize)
        {
            if (this.scannerOptions == null || this.scannerOptions.Count == 0)
            {
                throw new ArgumentException();
            }

            // Returns only the first scanner's value, which matches the others as long as every
            // write goes through SavapiSetString here.
            return this.scannerOptions[0].SavapiGetString(option, initialBufferSize);
        }

        internal override void SavapiSetString(Options option, string value)
        {
            if (this.scannerOptions == null || this.scannerOptions.Count == 0)
            {
                throw new ArgumentException();
            }

            this.scannerOptions.ForEach(o => o.SavapiSetString(option, value));
        }
    }
}
