namespace OsmanlicaKlavye.Training;

/// <summary>
/// What a training session contains: a sequence of sections, each a list of
/// words or a passage.
/// </summary>
public sealed class SessionPlan
{
    public sealed record Step(string Title, Style Style, List<Segment> Segments);

    public sealed record Segment(string Text, string? Reading = null, string? Note = null);

    public enum Style { Words, Passage }

    public List<Step> Steps { get; }

    /// <summary>
    /// The list is kept as passed, so later changes made by the caller show in Steps.
    /// </summary>
    public SessionPlan(List<Step> steps) => Steps = steps;
}
