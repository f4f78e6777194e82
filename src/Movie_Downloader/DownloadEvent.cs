/*
 * Declares two callback types: one passes a link, the other received and total counts.
 */
namespace Movie_Downloader
{
    public delegate void GETMOVIELINKCOMPLETED(string link);
    public delegate void FNPROGRESS(long received, long total);
}
