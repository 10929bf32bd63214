namespace BSPEngine
{
    /// <summary>
    /// One mirror of a downloadable file: its URL and how many parallel connections it allows
    /// (0: no limit of its own).
    /// </summary>
    public class URLWithParameters
    {
        public string URL;
        public int DownloadThreadLimit;

        public override string ToString() => URL;

        public static URLWithParameters[] FromSingleURL(string url) => new[] { new URLWithParameters { URL = url } };
    }
}
