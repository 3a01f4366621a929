/*
 * Shows the setup guide as three columns: a sidebar listing the steps, a vertical divider, and a
 * right pane holding the current step's content above a button bar. Model and font notifications
 * are queued onto the view's dispatcher. A "step" notification fades in new content and redraws
 * the sidebar and buttons, while any other notification redraws only the buttons. Each button
 * render records a default and a cancel button, which Enter and Escape then invoke. The small
 * helpers below build step headers and the welcome screen's looping typing demo.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using OsmanlicaKlavye;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.System;
using Windows.UI.Text;

namespace OsmanlicaKlavye.Views;

/// <summary>
/// Rebuild is public through IRebuildable, so callers can recreate every element without replacing
/// the view.
/// </summary>
public sealed class SetupGuideView : Grid, IRebuildable
{
    private readonly AppModel model;
    private readonly Grid sidebar;
    private readonly TransitionHost content;
    private readonly Grid buttonBar;
    /// <summary>
    /// Set through Def and Cancel during RenderButtons and read by OnKeyDown; cleared on each
    /// render so a key does nothing when the step has no such button.
    /// </summary>
    private Button defaultButton;
    private Button cancelButton;
    /// <summary>
    /// Compared in ModelChanged so a "step" notification for the step already shown neither
    /// recreates the content nor replays the fade.
    /// </summary>
    private AppModel.Step shownStep;

    public SetupGuideView()
    {
        model = AppModel.Shared;
        sidebar = new Grid { Width = 190 };
        content = new TransitionHost();
        buttonBar = new Grid { Height = 56, Padding = new Thickness(20, 0, 20, 0) };
        // Columns are the sidebar, the divider and the right pane, which takes all remaining
        // width.
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Runs before the event subscriptions exist, so the first build is never animated.
        Rebuild();

        // Subscribing only while loaded keeps the shared AppModel and FontManager from holding a
        // detached view through their event lists.
        Loaded += (_, _) =>
        {
            model.Changed += QueueModelChanged;
            FontManager.Shared.Changed += FontsChanged;
        };
        Unloaded += (_, _) =>
        {
            model.Changed -= QueueModelChanged;
            FontManager.Shared.Changed -= FontsChanged;
        };
        // Handles keys that bubble up from any child, for the Enter and Escape shortcuts.
        KeyDown += OnKeyDown;
    }

    // Re-creates the control tree.
    public void Rebuild()
    {
        Children.Clear();
        sidebar.Children.Clear();
        // The content host and button bar are reused, so they leave the previous right-hand grid.
        if (content.Parent is Panel oldRight) oldRight.Children.Clear();
        var divider = B.Column(B.Divider(vertical: true), 1);
        // The brush is computed once here, so it follows the theme only as of the last Rebuild.
        var right = new Grid { Background = new SolidColorBrush(Theme.IsDark ? Theme.White(0.23, 0.3) : Theme.White(1.0, 0.5)) }.Column(2);
        right.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        right.RowDefinitions.Add(new() { Height = GridLength.Auto });
        right.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.Padding = new Thickness(32, 46, 32, 0);
        right.Children.Add(content);
        right.Children.Add(B.Row(B.Divider(), 1));
        right.Children.Add(B.Row(buttonBar, 2));
        Children.Add(sidebar);
        Children.Add(divider);
        Children.Add(right);
        // Recorded before showing so ModelChanged later compares against what is on screen.
        shownStep = model.CurrentStep;
        content.Show(MakeStep(shownStep), TransitionHost.Kind.Opacity, 200, Ease.InOut, animated: false);
        RenderSidebar();
        RenderButtons();
    }

    private void ModelChanged(string name)
    {
        if (name == "step")
        {
            if (model.CurrentStep != shownStep)
            {
                shownStep = model.CurrentStep;
                content.Show(MakeStep(shownStep), TransitionHost.Kind.Opacity, 200, Ease.InOut, animated: true);
            }
            RenderSidebar();
            RenderButtons();
        }
        else RenderButtons();
    }

    /// <summary>
    /// Each notification is handled later on this view's dispatcher queue, where the elements may
    /// be touched; the TryEnqueue result is ignored.
    /// </summary>
    private void QueueModelChanged(string name)
    {
        DispatcherQueue.TryEnqueue(() => ModelChanged(name));
    }

    private void FontsChanged()
    {
        // Font changes redraw only the button bar; the step content is left in place.
        DispatcherQueue.TryEnqueue(RenderButtons);
    }

    /// <summary>
    /// Builds a fresh step element on each call; Done and any unlisted value both give DoneStep.
    /// </summary>
    private UIElement MakeStep(AppModel.Step step) => step switch
    {
        AppModel.Step.Welcome => new WelcomeStep(model),
        AppModel.Step.Install => new InstallStep(model),
        AppModel.Step.Fonts => new FontsStep(),
        AppModel.Step.TryIt => new TryItStep(model),
        _ => new DoneStep(model)
    };

    private void RenderSidebar()
    {
        sidebar.Children.Clear();
        // Enum.GetValues returns steps sorted by value, so the sidebar order and the "<" check in
        // Row both follow the enum's value order.
        var rows = Enum.GetValues<AppModel.Step>().Select(Row).ToArray();
        sidebar.Children.Add(B.VStack(0,
            B.VStack(6, B.Centered(new AppLogo(70)), B.Centered(B.Text("Osmanlıca Klavye", size: 14, weight: B.Semibold)))
                .Margin(0, 0, 0, 30),
            B.VStack(12, rows).Margin(28, 0, 0, 0)
        ).Margin(0, 52, 0, 0));
    }

    private UIElement Row(AppModel.Step step)
    {
        var current = step == model.CurrentStep;
        FrameworkElement indicator;
        // For example, with Fonts current, Welcome and Install get checks, Fonts gets the filled
        // ring, and the later steps get empty circles.
        if (step < model.CurrentStep) indicator = B.Icon("check.fill", 13, Theme.Secondary);
        else if (current)
        {
            var ring = new Grid { Width = 13, Height = 13 };
            ring.Children.Add(new Ellipse { Stroke = Theme.Brush(Theme.AccentFillColor), StrokeThickness = 1.4 });
            ring.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Theme.Brush(Theme.AccentFillColor) });
            indicator = ring;
        }
        else indicator = new Ellipse { Width = 12, Height = 12, Stroke = Theme.Tertiary, StrokeThickness = 1.2 };
        var indicatorColumn = new Grid { Width = 16 };
        indicatorColumn.Children.Add(B.Centered(indicator).VAlign(VerticalAlignment.Center));
        var rowGrid = B.HStack(10, indicatorColumn, B.Text(AppModel.Title(step), 14, weight: current ? B.Semibold : null, color: current ? Theme.Text : Theme.Secondary));
        // Rows become links only on a revisit, never for the current step, and not while the model
        // is working.
        if (model.IsRevisit && !current && !model.IsWorking)
        {
            // A transparent background makes the whole row hit-testable, not just its icon and
            // text.
            rowGrid.Background = Theme.Clear;
            rowGrid.Clickable(() => model.Go(step));
            rowGrid.HandCursor();
            ToolTipService.SetToolTip(rowGrid, AppModel.Title(step) + " adımına git");
        }
        return rowGrid;
    }

    /// <summary>
    /// Return the button unchanged so it can be recorded inline while being added to the actions
    /// list.
    /// </summary>
    private Button Def(Button b) { defaultButton = b; return b; }
    private Button Cancel(Button b) { cancelButton = b; return b; }

    private void RenderButtons()
    {
        buttonBar.Children.Clear();
        defaultButton = cancelButton = null;
        var trailing = new List<UIElement>();
        // Close is offered on every revisited step except Done and is disabled while work runs.
        if (model.IsRevisit && model.CurrentStep != AppModel.Step.Done) trailing.Add(B.Button("Kapat", model.Finish).Enabled(!model.IsWorking));
        if (model.IsWorking)
        {
            trailing.Add(B.Spinner());
            trailing.Add(B.Text("Kuruluyor…", color: Theme.Secondary));
        }

        var actions = new List<UIElement>();
        switch (model.CurrentStep)
        {
            case AppModel.Step.Welcome:
                actions.Add(Def(B.Button("Devam", () => model.Go(AppModel.Step.Install), true)));
                break;
            case AppModel.Step.Install:
                actions.Add(Cancel(B.Button("Geri", () => model.Go(AppModel.Step.Welcome)).Enabled(!model.IsWorking)));
                // Continue appears only when the layout is installed, no legacy install remains
                // and the installed layout is current; otherwise the shielded Install button is
                // the default.
                if (model.IsInstalled && !model.HasLegacyInstall && KeyboardInstaller.IsUpToDate(model.Layout))
                {
                    actions.Add(Def(B.Button("Devam", () => model.Go(AppModel.Step.Fonts), true)));
                }
                else
                {
                    actions.Add(Def(WithShield(B.Button("Kur", () => model.Install(), true).Enabled(!model.IsWorking))));
                }
                break;
            case AppModel.Step.Fonts:
                actions.Add(Cancel(B.Button("Geri", () => model.Go(AppModel.Step.Install))));
                // FontsButtons gets RenderButtons to request a redraw and a setter so it can
                // choose the default button itself.
                actions.AddRange(FontsButtons.Make(model, RenderButtons, b => defaultButton = b));
                break;
            case AppModel.Step.TryIt:
                actions.Add(Cancel(B.Button("Geri", () => model.Go(AppModel.Step.Fonts))));
                // Before practice the button is Skip and is not recorded as default, so Enter does
                // nothing on this step until the user has practiced.
                actions.Add(model.Practiced ? Def(B.Button("Devam", () => model.Go(AppModel.Step.Done), true)) : B.Button("Atla", () => model.Go(AppModel.Step.Done)));
                break;
            case AppModel.Step.Done:
                // Any recorded lesson switches the default label from starting the first lesson to
                // continuing.
                bool hasProgress = TrainingProgress.Shared.Lessons.Count > 0;
                actions.Add(B.Button("Uygulamayı Aç", () => { HomeView.OpenOnShow(Page.Overview); model.Finish(); }));
                actions.Add(Def(B.Button(hasProgress ? "Derslere Devam Et" : "İlk Derse Başla", () => { HomeView.OpenOnShow(Page.Training); model.Finish(); }, true)));
                break;
        }
        // The spacer pushes the step actions to the right edge and leaves the close button and
        // progress items on the left.
        var row = B.HStack(10, trailing.Concat(new[] { B.Spacer() }).Concat(actions).ToArray());
        row.VerticalAlignment = VerticalAlignment.Center;
        buttonBar.Children.Add(row);
    }

    // System buttons show a UAC shield.
    private static Button WithShield(Button button)
    {
        // Only plain string content is wrapped with the icon; any other content is returned as is.
        if (button.Content is string s)
        {
            // Clearing the foreground lets the label take the button's own text colour.
            button.Content = B.HStack(6, B.Icon("shield", 13, new SolidColorBrush(Colors.White)), B.Text(s, color: null).Also(t => t.ClearValue(TextBlock.ForegroundProperty)));
        }
        return button;
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys already handled, or typed while a TextBox has focus, keep their normal meaning.
        if (e.Handled || FocusManager.GetFocusedElement(XamlRoot) is TextBox) return;
        if (e.Key == VirtualKey.Enter && defaultButton is { IsEnabled: true } d) { Click(d); e.Handled = true; return; }
        if (e.Key == VirtualKey.Escape && cancelButton is { IsEnabled: true } c) { Click(c); e.Handled = true; }
    }

    private static void Click(Button button)
    {
        (new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke) as IInvokeProvider)?.Invoke();
    }
}

internal static class AlsoExtensions
{
    /// <summary>
    /// Runs the action on the value and returns the same value, so an element can be configured
    /// inside an expression.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action) { action(value); return value; }
}

internal static class StepHeader
{
    /// <summary>
    /// Stacks the title over an optional wrapped subtitle in the secondary colour, with 16 below.
    /// </summary>
    public static Grid Make(string title, string subtitle = null) => B.VStack(6,
        B.Text(title, 21, weight: B.Semibold),
        subtitle == null ? null : B.Wrap(B.Text(subtitle, color: Theme.Secondary))
    ).Margin(0, 0, 0, 16);
}

// Types a looping demo on the keyboard on the first screen.
internal sealed class WelcomeStep : Grid
{
    /// <summary>
    /// Starts with layout Q and is switched to the model's layout in the constructor.
    /// </summary>
    private readonly KeyboardModel keyboard = new(KeyboardLayout.Q);
    /// <summary>
    /// Phrases the demo types in a loop.
    /// </summary>
    private static readonly string[] Phrases = { "خوش گلدڭز", "عثمانلیجه قلاویه" };

    public WelcomeStep(AppModel model)
    {
        keyboard.Layout = model.Layout;
        var line = new TypedLine(keyboard);
        var keyboardView = new KeyboardCropView(keyboard, new ushort[] { 16, 13, 86, 57 }, 13.6, 2.75)
        {
            Margin = new Thickness(-8, 0, -8, 0)
        };
        var letterColumn = B.VStack(0,
            B.Spacer(),
            B.Height(line, 76).Margin(0, 0, 0, 14),
            keyboardView,
            B.VStack(8,
                B.Center(B.Text("Osmanlıca Klavye", size: 30, weight: B.Bold)),
                B.Center(B.Text("Osmanlıca klavyeyi birkaç adımda bilgisayarınıza kuralım.", size: 17, color: Theme.Secondary))
            ).Margin(0, 36, 0, 0),
            B.Spacer(),
            B.Spacer()
        );
        // The negative top margin lifts the whole column by 40.
        letterColumn.Margin = new Thickness(0, -40, 0, 0);
        Children.Add(letterColumn);

        // The loop restarts on every load and stops on unload, so it runs only while the step is
        // shown.
        Loaded += (_, _) => keyboard.PlayTyping(Phrases);
        Unloaded += (_, _) => keyboard.StopLoop();
    }
}
