using System;
using System.IO;
using System.Linq;
using System.Net;

namespace ZalmeZa.REST
{
	/// <summary>
	/// Reads the releases and tags of GitHub repositories through the GitHub REST API.
	/// </summary>
	public class GitHubClient
	{
		public const string DefaultApiRoot = "https://api.github.com";

		readonly Func<WebClient> _CreateClient;
		readonly string _ApiRoot;

		/// <summary>
		/// A null apiRoot takes the public GitHub API.
		/// </summary>
		public GitHubClient(Func<WebClient> createClient, string apiRoot)
		{
			_CreateClient = createClient;
			_ApiRoot = (apiRoot ?? DefaultApiRoot).TrimEnd('/');
		}

		/// <summary>
		/// The URL that git clones the repository ("owner/name") from.
		/// </summary>
		public static string MakeRepositoryURL(string repository) => "https://github.com/" + repository + ".git";

		/// <summary>
		/// The names of the repository's tags, as the API lists them.
		/// </summary>
		public string[] GetAvailableTags(string repository)
		{
			string json;
			using (var client = CreateClient())
				json = client.DownloadString(_ApiRoot + "/repos/" + repository + "/tags?per_page=100");
			return (JsonSerialization.Deserialize<Tag[]>(JsonReader.ParseDocument(json), false) ?? new Tag[0]).Select(t => t.name).Where(n => n != null).ToArray();
		}

		class Tag
		{
			public string name;
		}

		WebClient CreateClient()
		{
			var client = _CreateClient();
			client.Headers[HttpRequestHeader.UserAgent] = typeof(GitHubClient).Assembly.GetName().Name;
			client.Headers[HttpRequestHeader.Accept] = "application/vnd.github+json";
			return client;
		}

		/// <summary>
		/// The releases of the repository ("owner/name"), newest first as the API lists them. The
		/// answer is kept in cacheFile; when the API cannot be reached, the kept answer is used.
		/// </summary>
		public GithubRelease[] GetReleases(string repository, string cacheFile)
		{
			string json;
			try
			{
				using (var client = CreateClient())
					json = client.DownloadString(_ApiRoot + "/repos/" + repository + "/releases?per_page=100");
				if (cacheFile != null)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
					File.WriteAllText(cacheFile, json);
				}
			}
			catch (WebException) when (cacheFile != null && File.Exists(cacheFile))
			{
				json = File.ReadAllText(cacheFile);
			}
			return JsonSerialization.Deserialize<GithubRelease[]>(JsonReader.ParseDocument(json), false) ?? new GithubRelease[0];
		}
	}
}
