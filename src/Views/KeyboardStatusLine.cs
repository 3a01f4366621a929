using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>Yazı alanının altındaki tek satır: Osmanlıca klavye açık mı, değilse nasıl geçilir.</summary>
public sealed class KeyboardStatusLine : Grid
{
    public KeyboardStatusLine()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        Render();
        // InputStatus raises Changed on the UI thread; the handler is held only while loaded.
        Loaded += (_, _) => { InputStatus.Shared.Start(); InputStatus.Shared.Changed += Render; Render(); };
        Unloaded += (_, _) => InputStatus.Shared.Changed -= Render;
    }

    void Render()
    {
        var input = InputStatus.Shared;
        bool on = input.OttomanSelected;
        Children.Clear();
        Children.Add(B.HStack(6,
            B.VAlign(B.Circle(7, Theme.Brush(on ? Theme.Green : Theme.Orange)), VerticalAlignment.Center),
            B.Text(on ? "Osmanlıca klavye açık"
                : $"{input.CurrentName ?? "Başka bir klavye"} açık · Osmanlıcaya geçmek için {InputShortcut.Description}",
                12, color: Theme.Secondary)));
    }
}
