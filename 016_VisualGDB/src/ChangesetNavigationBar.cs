using System;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// The changeset review bar above a document that an AI session edited: the document's name and
/// the number of edits left, buttons to go to the previous and next edit, to revert the edits at
/// the caret and to confirm all edits.
/// </summary>
public class ChangesetNavigationBar : UserControl
{
	readonly IChangesetNavigation _Model;
	readonly TextBlock _Title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0) };
	readonly Button[] _Buttons;

	public ChangesetNavigationBar(IChangesetNavigation model, bool showDocumentName)
	{
		_Model = model;
		var panel = new StackPanel { Orientation = Orientation.Horizontal };
		if (showDocumentName)
			panel.Children.Add(_Title);
		_Buttons = new[]
		{
			MakeButton("Previous", "Go to the previous edit", () => _Model.NavigateTo(true)),
			MakeButton("Next", "Go to the next edit", () => _Model.NavigateTo(false)),
			MakeButton("Revert", "Revert the edits at the caret or in the selection", () => _Model.RevertEdits(true)),
			MakeButton("Confirm all", "Keep all edits and end the review", () => _Model.RaiseAction(SessionEndReason.Completed)),
		};
		foreach (var button in _Buttons)
			panel.Children.Add(button);
		Content = panel;
		_Model.ContentChanged += OnModelChanged;
		_Model.LayoutInvalidated += OnModelChanged;
		Unloaded += (s, e) =>
		{
			_Model.ContentChanged -= OnModelChanged;
			_Model.LayoutInvalidated -= OnModelChanged;
		};
		UpdateContent();
	}

	Button MakeButton(string text, string toolTip, Action action)
	{
		var button = new Button { Content = text, ToolTip = toolTip, Margin = new Thickness(2, 1, 2, 1), Padding = new Thickness(6, 0, 6, 0) };
		button.Click += (s, e) => action();
		return button;
	}

	void OnModelChanged(object sender, EventArgs e)
	{
		if (Dispatcher.CheckAccess())
			UpdateContent();
		else
			Dispatcher.BeginInvoke(new Action(UpdateContent));
	}

	void UpdateContent()
	{
		int count = _Model.EditCount;
		_Title.Text = string.Format("{0}: {1} edit{2} to review", _Model.DisplayName, count, count == 1 ? "" : "s");
		_Title.FontWeight = _Model.IsHighlighted ? FontWeights.Bold : FontWeights.Normal;
		// Going to, reverting and confirming edits needs edits left; the last button ends the review.
		for (int i = 0; i < _Buttons.Length - 1; i++)
			_Buttons[i].IsEnabled = count > 0;
	}
}
