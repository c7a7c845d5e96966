/*
 * The file system as the data layer uses it: a file opened with the given options for the time a
 * function works on its stream, a directory made when missing, a file deleted.
 */
namespace TaskManager.Application;

public interface IFileSystemService
{
    Task<T> Execute<T>(Func<Stream, Task<T>> func, string path, FileStreamOptions options);

    Task Execute(Func<Stream, Task> func, string path, FileStreamOptions options);

    void CreateDirectoryIfNotExist(string path);

    void DeleteFile(string path);
}

public sealed class FileSystemService : IFileSystemService
{
    public async Task<T> Execute<T>(Func<Stream, Task<T>> func, string path, FileStreamOptions options)
    {
        await using var stream = new FileStream(path, options);
        return await func(stream);
    }

    public async Task Execute(Func<Stream, Task> func, string path, FileStreamOptions options)
    {
        await using var stream = new FileStream(path, options);
        await func(stream);
    }

    /// <summary>
    /// CreateDirectory does nothing for a directory that exists.
    /// </summary>
    public void CreateDirectoryIfNotExist(string path) => Directory.CreateDirectory(path);

    public void DeleteFile(string path) => File.Delete(path);
}
