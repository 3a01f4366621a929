using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Ui;
using static OsmanlicaKlavye.Ui.B;

namespace OsmanlicaKlavye.Views;

/// <summary>
/// Choose the layout, then the installation begins.
/// </summary>
internal sealed class InstallStep : Grid
{
    private readonly AppModel model;

    public InstallStep(AppModel model)
    {
        this.model = model;
        Render();

        // The working state may arrive from an installation thread, so repaint
        // on the relevant model changes.
        Loaded += (_, _) => model.Changed += OnModelChanged;
        Unloaded += (_, _) => model.Changed -= OnModelChanged;
    }

    /// <summary>
    /// Other change names are ignored so unrelated model updates don't rebuild the whole step.
    /// </summary>
    private void OnModelChanged(string name)
    {
        if (name is "layout" or "working" or "error")
            DispatcherQueue.TryEnqueue(Render);
    }

    /// <summary>
    /// Rebuilds every child from the model; each call clears the old tree first, so repeated calls
    /// never stack content.
    /// </summary>
    private void Render()
    {
        Children.Clear();

        // While an installation is running, every choice is built disabled, so the layout can't change
        // mid-installation.
        var choices = VStack(14,
            KeyboardLayoutInfo.All.Select(l => (UIElement)new LayoutChoice(l, model.Layout == l,
                () => model.Layout = l, !model.IsWorking)).ToArray());

        // Null entries leave out the legacy notice and the error label when they don't apply.
        Children.Add(VStack(0,
            StepHeader.Make("Klavyenizi Seçin", "Osmanlıca harfler, alıştığınız Türkçe klavyenin tuşlarına yerleşir."),
            Margin(choices, 0, 0, 0, 12),
            model.HasLegacyInstall
                ? Label("Eski Osmanlıca klavyeler (OTA-Q, OTA-F) kaldırılacak.", "info", Theme.Secondary)
                : null,
            model.ErrorMessage is { } err
                ? Margin(Label(err, "warning", Theme.Brush(Theme.Red)), 0, 6, 0, 0) : null));
    }
}
