using System.Windows;

namespace VisualGDB.WPF
{
	/// <summary>
	/// How a page takes part in a multi-page dialog: when it is shown (IsDisplayedOnlyWhen is
	/// "Always" or bound to a flag of the page's controller), its position, and whether it has to
	/// be the last or the only page. Attached to the page through
	/// <see cref="WPFDialogProperties.DialogPropertiesProperty"/>.
	/// </summary>
	public class DialogProperties : DependencyObject
	{
		public static readonly DependencyProperty IsDisplayedOnlyWhenProperty = DependencyProperty.Register(nameof(IsDisplayedOnlyWhen), typeof(object), typeof(DialogProperties));
		public static readonly DependencyProperty PageIndexProperty = DependencyProperty.Register(nameof(PageIndex), typeof(int), typeof(DialogProperties));
		public static readonly DependencyProperty HasToBeLastInPageRemarkProperty = DependencyProperty.Register(nameof(HasToBeLastInPageRemark), typeof(bool), typeof(DialogProperties));
		public static readonly DependencyProperty HasToBeOnlyInPageRemarkProperty = DependencyProperty.Register(nameof(HasToBeOnlyInPageRemark), typeof(bool), typeof(DialogProperties));

		public object IsDisplayedOnlyWhen
		{
			get => GetValue(IsDisplayedOnlyWhenProperty);
			set => SetValue(IsDisplayedOnlyWhenProperty, value);
		}

		public int PageIndex
		{
			get => (int)GetValue(PageIndexProperty);
			set => SetValue(PageIndexProperty, value);
		}

		public bool HasToBeLastInPageRemark
		{
			get => (bool)GetValue(HasToBeLastInPageRemarkProperty);
			set => SetValue(HasToBeLastInPageRemarkProperty, value);
		}

		public bool HasToBeOnlyInPageRemark
		{
			get => (bool)GetValue(HasToBeOnlyInPageRemarkProperty);
			set => SetValue(HasToBeOnlyInPageRemarkProperty, value);
		}
	}
}
