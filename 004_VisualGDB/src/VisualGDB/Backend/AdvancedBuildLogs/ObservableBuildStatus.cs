using System.Collections.Generic;
using ZalmeZa.Building;

namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// The status of a build session (or a configure step) as the build-log window shows it above
	/// the log: the operation, who started it, its projects, how it ended and the links offered
	/// after it.
	/// </summary>
	public class ObservableBuildStatus : ObservableBase
	{
		readonly List<ObservableProjectStatus> _Projects = new List<ObservableProjectStatus>();
		readonly List<PostBuildLink> _PostBuildLinks = new List<PostBuildLink>();
		EffectiveBuildStepStatus _Status;

		/// <summary>
		/// isRequest: the session was started for one request (a build the program ran itself)
		/// rather than by the IDE's build.
		/// </summary>
		public ObservableBuildStatus(SimpleBuildOperationType operation, bool isRequest, string title)
		{
			Operation = operation;
			IsRequest = isRequest;
			Title = title;
		}

		public SimpleBuildOperationType Operation { get; }
		public bool IsRequest { get; }
		public string Title { get; }

		public ObservableProjectStatus[] Projects
		{
			get
			{
				lock (_Projects)
					return _Projects.ToArray();
			}
		}

		public PostBuildLink[] PostBuildLinks
		{
			get
			{
				lock (_PostBuildLinks)
					return _PostBuildLinks.ToArray();
			}
		}

		public EffectiveBuildStepStatus Status
		{
			get => _Status;
			set
			{
				_Status = value;
				OnPropertyChanged(nameof(Status));
			}
		}

		public ObservableProjectStatus OnProjectBuildStarting(SimpleBuildOperationType operation, string path)
		{
			var project = new ObservableProjectStatus(operation, path);
			lock (_Projects)
				_Projects.Add(project);
			OnPropertyChanged(nameof(Projects));
			return project;
		}

		/// <summary>
		/// A link for a placeholder that already has one replaces it (it stands for the same
		/// action).
		/// </summary>
		public void AddPostBuildLink(PostBuildLink link)
		{
			lock (_PostBuildLinks)
			{
				if (link.Placeholder != PostBuildPlaceholders.None)
					_PostBuildLinks.RemoveAll(l => l.Placeholder == link.Placeholder);
				_PostBuildLinks.Add(link);
			}
			OnPropertyChanged(nameof(PostBuildLinks));
		}
	}
}
