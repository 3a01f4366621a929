using Microsoft.UI.Xaml.Controls;
using OsmanlicaKlavye.Core;
using OsmanlicaKlavye.Keyboard;
using OsmanlicaKlavye.Training;
using OsmanlicaKlavye.Ui;

namespace OsmanlicaKlavye.Views;

/// <summary>"Öğren" sayfası: ders haritası, dersler ve sınav aynı klavye modelini paylaşır.</summary>
public sealed class TrainingView : Grid
{
    /// <summary>Haritadan açılabilecek yerler.</summary>
    public abstract record Route
    {
        public sealed record Lesson(TrainingLesson Value) : Route;
        public sealed record Exam : Route;
    }

    readonly KeyboardModel keyboard;
    readonly TransitionHost host = new();

    public TrainingView(KeyboardLayout layout, TrainingLesson? lesson)
    {
        keyboard = new KeyboardModel(layout);
        Children.Add(host);
        // Opened with a lesson (from the overview), the page goes straight into it.
        if (lesson is null) Show(new CourseMapView(keyboard, Open), false);
        else Open(new Route.Lesson(lesson), false);
        // The model follows keys and the input language only while the page is on screen.
        Loaded += (_, _) => keyboard.StartTracking();
        Unloaded += (_, _) => keyboard.StopTracking();
    }

    void Show(Microsoft.UI.Xaml.UIElement view, bool animated) =>
        host.Show(view, TransitionHost.Kind.Opacity, 200, Ease.InOut, animated);

    /// <summary>Back to the map; a fresh one, so stars just earned show.</summary>
    void ShowMap() => Show(new CourseMapView(keyboard, Open), true);

    void Open(Route route) => Open(route, true);

    void Open(Route route, bool animated)
    {
        var builder = new LessonBuilder(TrainingData.Shared!, r => keyboard.Stroke(r) != null);
        // Retry builds the same route again, so the session and its plan start fresh.
        Show(route switch
        {
            Route.Lesson { Value: var lesson } => new SessionView(lesson.Title, lesson, () => builder.Plan(lesson),
                TypingSession.Mode.Lesson, keyboard, ShowMap, () => Open(route),
                // After the last lesson (and after the weak-letters drill) there is nothing next: no
                // next callback, so the result card offers retry (Cards.LessonResult, SessionView.OnKeyDown).
                Curriculum.After(lesson) is { } next ? () => Open(new Route.Lesson(next)) : null!),
            _ => new SessionView("Sınav", null, builder.Exam, TypingSession.Mode.Exam, keyboard,
                ShowMap, () => Open(route), ShowMap),
        }, animated);
    }
}
