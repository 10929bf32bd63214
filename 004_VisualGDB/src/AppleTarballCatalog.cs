/*
 * Lists packages and versions from the opensource.apple.com tarball index and opens a tarball
 * download. Package names come from directory links on the index page, and versions come from the
 * tar.gz links on a package's own page. Both listing methods keep the first occurrence of each
 * regex capture and then sort the result. OpenTarball downloads the URL built by BuildTarballUrl
 * through the same shared WebClient.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;

partial class AppleTarballCatalog
{
    public List<string> ListPackages()
    {
        string data = webClient.DownloadString("http://opensource.apple.com/tarballs/");
        if (data == null)
            return null;

        Dictionary<string, bool> dedup = new Dictionary<string, bool>();
        // Captures only names made of letters, digits, underscore or plus before a trailing slash,
        // so directory links containing dots are skipped.
        MatchCollection matches = packageLinkPattern.Matches(data);
        var packages = new List<string>();
        foreach (Match i in matches)
        {
            string package = i.Groups[1].ToString();
            if (!dedup.ContainsKey(package))
            {
                dedup[package] = true;
                packages.Add(package);
            }
        }
        packages.Sort();
        return packages;
    }

    public List<string> ListVersions(string package)
    {
        string data = webClient.DownloadString("http://opensource.apple.com/tarballs/" + package);
        if (data == null)
            return null;

        // Escaping the package name makes characters such as + match literally; for package foo, a
        // link to foo-1.2.tar.gz yields version 1.2.
        Regex packageRegEx = new Regex("<a href=\"" + Regex.Escape(package ?? "") + "-([a-zA-Z0-9_+\\.]+)\\.tar\\.gz\">");
        Dictionary<string, bool> dedup = new Dictionary<string, bool>();
        MatchCollection matches = packageRegEx.Matches(data);
        var versions = new List<string>();
        foreach (Match i in matches)
        {
            string version = i.Groups[1].ToString();
            if (!dedup.ContainsKey(version))
            {
                dedup[version] = true;
                versions.Add(version);
            }
        }
        // The default string sort compares text rather than numbers, so "10.1" sorts before "9.2".
        versions.Sort();
        return versions;
    }

    public Stream OpenTarball(string package, string version)
    {
        Stream ret = webClient.OpenRead(BuildTarballUrl(package, version));

        long contentLength;
        // If Content-Length is missing or not a number, TryParse leaves contentLength at 0, and
        // that is the value the wrapper receives.
        long.TryParse(webClient.ResponseHeaders[HttpResponseHeader.ContentLength], out contentLength);

        return new ReadCountingStream(ret, contentLength);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Must not dispose until the source code distribution is unpacked")]
    public string BuildTarballUrl(string package, string version)
    {
        return string.Format("http://opensource.apple.com/tarballs/{0}/{0}-{1}.tar.gz", package, version);
    }

    private WebClient webClient = AppHost.CreateWebClient();
    private Regex packageLinkPattern = new Regex("<a href=\"([a-zA-Z0-9_+]+)/\">");
}
