/*
 * Lists the eight fingers from left pinky to right pinky, then the thumb.
 */
namespace OsmanlicaKlavye.Training
{
    public enum Finger { LeftPinky, LeftRing, LeftMiddle, LeftIndex, RightIndex, RightMiddle, RightRing, RightPinky, Thumb }
}
