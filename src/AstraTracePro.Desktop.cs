/*
 * Declares enums naming the interaction tools and the drag gesture kinds.
 */
namespace AstraTracePro.Desktop;

public enum ToolMode { Pan, Calibrate, Manual, Sample, Roi, Measure }
public enum DragKind { None, Pan, Roi, Point }
