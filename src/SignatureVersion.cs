namespace pdrcmd
{
    /// <summary>
    /// Signature versions that the configured SignatureVersion of a source or target is compared with
    /// </summary>
    public static class SignatureVersion
    {
        /// <summary>
        /// Not set, the S3 client keeps its own default
        /// </summary>
        public const int Default = 0;
        /// <summary>
        /// AWS signature version 4
        /// </summary>
        public const int V4 = 4;
    }
}
