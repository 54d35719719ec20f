using System.Windows;
using System.Windows.Controls;
using Belrivel.Core;

namespace Belrivel.Boost;

/// <summary>
/// Default-browser awareness: which browser opens links and which one is protected, an explanation
/// of why the browser can only be set in Settings, and a notice when it changes without you. The actions — Keep
/// this browser and Open Default apps — sit inside the browser card itself; nothing here opens a window on its
/// own and the UI never claims to have set a default.
/// </summary>
internal sealed class DefaultBrowserView : UserControl
{
	private readonly StackPanel _root = new();

	public DefaultBrowserView()
	{
		Content = _root;
		// Subscribing on Loaded and unsubscribing on Unloaded keeps the static event from holding
		// a removed view alive.
		Loaded += (_, _) => { DefaultBrowser.Changed += OnChanged; Render(); };
		Unloaded += (_, _) => DefaultBrowser.Changed -= OnChanged;
	}

	/// <summary>
	/// Changed is raised on the watcher thread, so rendering is queued to the UI dispatcher.
	/// </summary>
	private void OnChanged(object? s, EventArgs e) => Dispatcher.BeginInvoke(Render);

	private void Render()
	{
		// Render rebuilds everything from scratch; clearing first keeps repeated change events
		// from stacking duplicate cards.
		_root.Children.Clear();
		try
		{
			// Current runs before Baseline, so on a first launch it records the baseline and the
			// card shows it instead of "Not recorded yet".
			var current = DefaultBrowser.Current();
			var was = DefaultBrowser.Baseline;
			bool changed = DefaultBrowser.ChangedWithoutUser;

			var head = Ui.Text("Default browser", "Belrivel.CardTitle");
			var chip = changed ? Ui.Chip("Changed", Severity.Warning) : Ui.Chip("Protected", Severity.Good);
			chip.Margin = new Thickness(0);
			var headRow = Ui.Row(head, chip, 10);

			var grid = Ui.Columns("auto", "*");
			void Cell(UIElement el, int row, int col) { Grid.SetRow(el, row); Grid.SetColumn(el, col); grid.Children.Add(el); }

			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			var nowLabel = Ui.Text("Opens your links now", "Belrivel.Muted");
			nowLabel.Margin = new Thickness(0, 2, 14, 2);
			var protectedLabel = Ui.Text("Protected browser", "Belrivel.Muted");
			protectedLabel.Margin = new Thickness(0, 2, 14, 2);

			var nowName = Ui.Line(current.ProgId.Length == 0 ? "Not set" : current.Name, "Belrivel.Body");
			nowName.FontWeight = FontWeights.SemiBold;
			nowName.Margin = new Thickness(0, 2, 0, 2);
			var protectedName = Ui.Line(was?.Name ?? "Not recorded yet", "Belrivel.Body");
			protectedName.Margin = new Thickness(0, 2, 0, 2);

			Cell(nowLabel, 0, 0); Cell(nowName, 0, 1);
			Cell(protectedLabel, 1, 0); Cell(protectedName, 1, 1);

			grid.Margin = new Thickness(0, 10, 0, 0);

			var card = Ui.Stack(headRow, grid);
			if (changed)
			{
				var note = Ui.Text($"Your default browser changed from {was?.Name ?? "another browser"} to {current.Name}. If you didn't do this, set it back in Default apps.", "Belrivel.Body");
				note.TextWrapping = TextWrapping.Wrap;
				note.Margin = new Thickness(0, 10, 0, 0);
				card.Children.Add(note);
			}
			// The action set inside the browser area itself — nothing opens on its own, and the
			// UI never claims a default is set. OpenDefaultApps stays reachable from this row.
			var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
			if (changed)
				actions.Children.Add(Ui.Small("Keep this browser", "Belrivel.PrimaryButton",
					() => { DefaultBrowser.Accept(); Render(); }));
			// When changed, Keep this browser is the primary action and Default apps drops to
			// secondary.
			actions.Children.Add(Ui.Small("Open Default apps", changed ? "Belrivel.SecondaryButton" : "Belrivel.PrimaryButton",
				DefaultBrowser.OpenDefaultApps));
			card.Children.Add(actions);

			var why = Ui.Text("Windows doesn't let apps change your default browser for you — Belrivel watches for changes and opens the right Settings page.", "Belrivel.Muted");
			why.TextWrapping = TextWrapping.Wrap;
			why.Margin = new Thickness(0, 10, 0, 0);
			card.Children.Add(why);
			_root.Children.Add(changed ? Ui.SoftCard(card, Severity.Warning) : Ui.Card(card));
			// Other file types whose default handler is worth showing.
			var extra = new StackPanel();
			foreach (var (ext, label) in new[] { (".pdf", "PDF files"), (".htm", "Web pages saved on this PC") })
			{
				var d = DefaultBrowser.ForExtension(ext);
				var row = Ui.Row(Ui.Text(label, "Belrivel.Muted"), Ui.Line(d?.Name ?? "Windows default", "Belrivel.Body"), 10);
				row.Margin = new Thickness(0, 2, 0, 2);
				extra.Children.Add(row);
			}
			_root.Children.Add(Ui.Card(Ui.Stack(Ui.Text("Other defaults", "Belrivel.CardTitle"), Ui.Margin(extra, 0, 6, 0, 0))));
		}
		catch (Exception ex)
		{
			Log.Error("boost.browser.view", ex);
			_root.Children.Add(Ui.Card(Ui.Text("Belrivel couldn't read your default browser.", "Belrivel.Muted")));
		}
	}
}
