namespace Movie_Downloader
{
    /// <summary>
    /// Receives a block of downloaded bytes.
    /// </summary>
    public delegate void CALLBACK(byte[] data);
    internal delegate void SERVER_EVENTHANDLER(object sender, System.Windows.Navigation.NavigationEventArgs e);
    public delegate void SETPARSINGSTRING(string parsingString);
    /// <summary>
    /// Carries a status text for display during scanning.
    /// </summary>
    public delegate void SETSCANNINGSTATUS(string status);
}
