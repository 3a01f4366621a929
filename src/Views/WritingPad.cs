/*
 * Builds the practice text box, which starts with the model's saved practice text and writes every
 * edit back to the model. A gold border marks the box once the model reports that practice has
 * happened, whether that was already true at construction or becomes true on an edit. The
 * segmented picker changes only the field's font, and the choice is not stored in the model. A
 * keyboard status line sits below, and the field takes focus shortly after loading.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>
/// The tutorial's writing pad, with a choice of Ottoman fonts.
/// </summary>
internal sealed class WritingPad : Grid
{
    public WritingPad(AppModel model)
    {
        var selection = OttomanFontFamily.Duz;
        var field = PlainText.Make(OttomanFont.Of(selection), 28,
            Theme.GoldColor, tight: true, center: false);
        // The text is restored before the TextChanged handler is attached, so this assignment does
        // not run the gate logic; the border for that case is set below.
        field.Text = model.PracticeText;

        var surface = B.Box(field, Theme.WritingSurface, 16,
            Theme.Primary(0.12), 1, new Thickness(22, 0, 22, 0));
        var box = B.Size(surface, 460, 92);
        surface.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
        surface.Translation = new System.Numerics.Vector3(0, 0, 2);

        // The gate: the first time you type counts as trying it.
        field.TextChanged += (_, _) =>
        {
            // Practiced is read before and after the write, so the border changes only on the edit
            // that turns it from false to true.
            bool already = model.Practiced;
            model.PracticeText = field.Text;
            if (!already && model.Practiced)
            {
                surface.BorderBrush = Theme.GoldA(0.7);
                surface.BorderThickness = new Thickness(1.5);
            }
        };
        // Covers a pad built after practice already happened, for which no edit will flip the flag
        // again.
        if (model.Practiced)
        {
            surface.BorderBrush = Theme.GoldA(0.7);
            surface.BorderThickness = new Thickness(1.5);
        }

        var segmented = new Segmented<OttomanFontFamily>(
            OttomanFontFamilyInfo.All.Select(f => (f, OttomanFontFamilyInfo.Title(f))), selection, 13)
        { HorizontalAlignment = HorizontalAlignment.Center };
        // The font choice lives only in this control, so a rebuilt pad starts again with the Duz
        // family.
        segmented.Changed += f => field.FontFamily = OttomanFont.Of(f);

        Children.Add(B.VStack(10, B.Centered(box),
            segmented,
            new KeyboardStatusLine()));

        Loaded += async (_, _) =>
        {
            await Task.Delay(300);
            field.Focus(FocusState.Programmatic);
        };
    }
}
