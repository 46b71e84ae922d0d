namespace BetterAutoBackup.Services
{
        /// <summary>
        /// Represents a file that could not be copied during the backup operation.
        /// </summary>
        /// <param name="RelativePath">The relative path of the file that could not be copied.</param>
        /// <param name="Destination">The destination path where the file should have been copied.</param>
        /// <param name="Reason">The reason why the file could not be copied.</param>
        /// <param name="Tolerated">Indicates whether the uncopied file is considered acceptable.</param>
        public sealed record UncopiedFile(string RelativePath, string Destination, string Reason, bool Tolerated);
        
}
