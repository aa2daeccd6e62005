namespace Shared.Client.Logic.Components.AutoUpdate {
    public delegate void FileDownloadErrored(System.Exception exception);
}
