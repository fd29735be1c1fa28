namespace utilities
{
    internal enum Accessiable
    {
        read_only,
        read_writable
    }

    /// <summary>
    /// A ready logical drive and whether it can be written.
    /// </summary>
    internal class Volume
    {
        internal Volume(string argLogicalDrive, Accessiable argAccess)
        {
            this._logicalDrive = argLogicalDrive;
            this._access = argAccess;
        }

        /// <summary>
        /// The drive's root, such as "C:\".
        /// </summary>
        internal string logicalDrive
        {
            get
            {
                return this._logicalDrive;
            }
        }

        internal Accessiable Access
        {
            get
            {
                return this._access;
            }
        }

        private string _logicalDrive;
        private Accessiable _access;
    }
}
