/*
 * Plain data record for one signature image: path, file name, time.
 */
using System;

namespace TelraNia
{
    public sealed class SignatureItem
    {
        public string Path;
        public string FileName;
        public DateTime When;
    }
}
