using System.Threading.Tasks;

namespace ValsaRio.Persistence;

/// <summary>
/// Represents a basic interface for file providers.
/// </summary>
public interface IFileProvider {
    /// <summary>
    /// The file folder path.
    /// </summary>
    string FileFolder { get; set; }

    /// <summary>
    /// Checks whether or not a file already exists.
    /// </summary>
    /// <param name="fileId">The path and/or filename of the file.</param>
    /// <returns>True if the file exists, false otherwise.</returns>
    Task<bool> FileExists(string fileId);

    /// <summary>
    /// Stores the given file.
    /// </summary>
    /// <param name="fileId">The path and/or filename of the file.</param>
    /// <param name="data">The file data.</param>
    /// <returns>True if the file was stored, false otherwise.</returns>
    Task<bool> StoreFile(string fileId, byte[] data);

    /// <summary>
    /// Loads the given file.
    /// </summary>
    /// <param name="fileId">The path and/or filename of the file.</param>
    /// <returns>The file data.</returns>
    Task<byte[]> LoadFile(string fileId);

    /// <summary>
    /// Deletes the given file.
    /// </summary>
    /// <param name="fileId">The path and/or filename of the file.</param>
    /// <returns>True if the file was deleted, false otherwise.</returns>
    Task<bool> DeleteFile(string fileId);
}
