namespace TaskManager.Application;

public static class Constants
{
    /// <summary>
    /// The extension of every task file.
    /// </summary>
    public const string TaskFileExtension = ".task";
}
