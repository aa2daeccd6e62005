namespace Shared.Client.Logic.Components.AutoUpdate {
    public delegate void FileDownloadCompleted(string filePath);
}
