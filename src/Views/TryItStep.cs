/*
 * Runs the practice step, stacking a taskbar strip, a cropped keyboard that highlights the
 * shortcut keys, and a writing pad. The KeyboardModel drives the step: until the Ottoman keyboard
 * is selected, it loops a demo of the switching shortcuts. Holding a shortcut stops the loop,
 * while releasing it or changing the selection schedules a resume 1.5 seconds later. Update
 * rewrites the instruction text and the strip from the model's demo state or its real state.
 * Tracking and the window activation handler are active only between Loaded and Unloaded.
 */
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Ui;
using Windows.System;
using static OsmanlicaKlavye.Ui.B;

namespace OsmanlicaKlavye.Views;

/// <summary>
/// Guided practice: the tutorial keyboard demonstrates a shortcut, then
/// hands over to the pad where you type and the taskbar catches up.
/// </summary>
internal sealed class TryItStep : Grid
{
    private readonly AppModel model;
    private readonly KeyboardModel keyboard;
    private readonly TaskbarStrip strip;
    /// <summary>
    /// Token for the pending delayed resume; each new schedule cancels the previous one, so only
    /// the latest can replay the demo.
    /// </summary>
    private CancellationTokenSource? resume;
    /// <summary>
    /// Snapshot of the shortcut options, which is re-read each time the window is activated again.
    /// </summary>
    private List<InputShortcut.Option> shortcuts = InputShortcut.Options;

    private readonly TextBlock instruction = Wrap(Text("", 14, color: Theme.Secondary));

    public TryItStep(AppModel model)
    {
        this.model = model;
        keyboard = new KeyboardModel(model.Layout);
        strip = new TaskbarStrip(model.Layout, false, false);
        strip.Width = 600;
        // The union of all shortcut keys is highlighted, and Distinct keeps a key shared by two
        // shortcuts from being added twice.
        var crop = new KeyboardCropView(keyboard,
            shortcuts.SelectMany(s => s.Keys).Distinct(), 14, 3.5)
        { Width = 600, Height = 170 };

        Children.Add(VStack(0,
            Margin(VStack(6, Text("Osmanlıca Yazmayı Deneyin", 21, B.Semibold), instruction), 0, 0, 0, 12),
            Margin(VStack(8, Centered(strip), Centered(crop)), 0, 0, 0, 12),
            new WritingPad(model)));

        // Holding a combo pauses the loop so we can't steal its keystrokes.
        keyboard.HoldingShortcutChanged += () =>
        {
            if (keyboard.HoldingShortcut)
            {
                // The pending resume is cancelled as well as the loop stopped, so a delay that is
                // already running cannot restart the demo during the hold.
                resume?.Cancel();
                keyboard.StopLoop();
            }
            else ScheduleResume();
        };

        keyboard.OttomanSelectionChanged += () =>
        {
            // If the Ottoman keyboard is now selected, ScheduleResume stops the loop; otherwise it
            // waits and replays the demo.
            ScheduleResume();
            Update();
        };

        keyboard.DemoStateChanged += Update;

        Loaded += (_, _) =>
        {
            keyboard.StartTracking();
            if (!keyboard.OttomanSelected) PlayDemo();
            else
            {
                // With the Ottoman keyboard already selected, no demo plays, but the coach
                // sequences are still set.
                keyboard.CoachSequences =
                    shortcuts.Select(s => s.Keys).ToList();
            }
            Update();
            // Re-checked on each return to the app — the user may have
            // switched keyboards in the meantime.
            if (App.Window is not null) App.Window.Activated += OnActivated;
        };
        Unloaded += (_, _) =>
        {
            // Teardown mirrors Loaded, so a step that has been removed holds no timer, tracking or
            // window handler.
            resume?.Cancel();
            keyboard.StopLoop();
            keyboard.StopTracking();
            if (App.Window is not null) App.Window.Activated -= OnActivated;
        };
    }

    private void PlayDemo()
    {
        keyboard.CoachSequences =
            shortcuts.Select(s => s.Keys).ToList();
        keyboard.PlayLoop(shortcuts.Select(s => s.Keys).ToList());
    }

    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        // Only activation refreshes the step; deactivation leaves the demo as it is.
        if (e.WindowActivationState == WindowActivationState.Deactivated) return;
        shortcuts = InputShortcut.Options;
        if (!keyboard.OttomanSelected) PlayDemo();
        Update();
    }

    private void Update()
    {
        instruction.Text = keyboard.OttomanSelected
            ? "Osmanlıca klavye açık. Aşağıya bir şeyler yazın."
            : InputShortcut.ManyKeyboards
                ? InputShortcut.Description + " ile klavyeler arasında geçin; Osmanlıca gelene kadar tekrarlayın."
                : InputShortcut.Description + " ile Osmanlıca klavyeye geçin; görev çubuğundaki dil göstergesi değişir.";

        // While the demo plays, the strip shows the simulated keyboard state rather than the real
        // one.
        strip.SetOttoman(keyboard.IsDemoPlaying ? keyboard.DemoOttoman : keyboard.OttomanSelected);
        strip.SetHighlighted(keyboard.DemoSwitching);
    }

    /// <summary>
    /// Resumes the demo after a short pause, unless a combo is held or
    /// the Ottoman keyboard has been selected.
    /// </summary>
    private async void ScheduleResume()
    {
        resume?.Cancel();
        // No new token is created when the Ottoman keyboard is selected, so nothing can replay the
        // demo afterwards.
        if (keyboard.OttomanSelected) { keyboard.StopLoop(); return; }
        // The token is kept in a local so this call waits on its own token even if a later call
        // replaces the field.
        var cts = resume = new CancellationTokenSource();
        try { await Task.Delay(1500, cts.Token); }
        catch (TaskCanceledException) { return; }
        // The state is checked again after the wait, because it may have changed without this
        // delay being cancelled.
        if (keyboard.HoldingShortcut || keyboard.OttomanSelected) return;
        PlayDemo();
    }
}
