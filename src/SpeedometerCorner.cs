/*
 * Four screen corners a speedometer can be anchored to.
 */
namespace SourceBhop;

internal enum SpeedometerCorner { TopLeft, TopRight, BottomLeft, BottomRight }
