/*
 * Defines the value and model types for the desktop app: small immutable record structs for
 * coordinates, rectangles, selections and trace candidates; mutable classes for calibration,
 * datasets and points; view classes holding preformatted strings and a brush for display; and
 * ProjectDto, which gathers the whole project state into one object with settable, defaulted
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace AstraTracePro.Desktop;

/// <summary>
/// PixelPoint and DataPoint have the same shape but are distinct types, so one cannot be passed
/// where the other is expected without an explicit conversion.
/// </summary>
public readonly record struct PixelPoint(double X, double Y);

public readonly record struct DataPoint(double X, double Y);

public readonly record struct RectD(double X, double Y, double Width, double Height);

public readonly record struct SelectedPointRef(string DatasetId, int Index);

/// <summary>
/// Candidate run for auto-trace: StartY to EndY spans Length pixels, and ColorDistance is the mean
/// colour distance of its matching pixels from the target colour.
/// </summary>
public readonly record struct TraceCandidate(double Y, int StartY, int EndY, int Length, double ColorDistance);

/// <summary>
/// As a readonly record struct, two states are equal only when all eight members match, including
/// both log flags.
/// </summary>
public readonly record struct TransformState(
    PixelPoint Origin,
    PixelPoint Bx,
    PixelPoint By,
    double Det,
    double Sx0,
    double Sy0,
    bool LogX,
    bool LogY);

public sealed record FitResult(Func<double, double> Predict, double R2, string Summary);

public sealed class CalibrationPoint
{
    /// <summary>
    /// Null marks a calibration point with no pixel position, and CalibrationState starts all four
    /// of its points this way.
    /// </summary>
    public PixelPoint? Pixel { get; set; }
    public double Value { get; set; }

    /// <summary>
    /// The parameterless constructor and public setters let a serializer such as System.Text.Json
    /// create and fill instances.
    /// </summary>
    public CalibrationPoint() { }

    public CalibrationPoint(PixelPoint? pixel, double value)
    {
        Pixel = pixel;
        Value = value;
    }
}

public sealed class CalibrationState
{
    /// <summary>
    /// X1 and Y1 default to value 0 and X2 and Y2 default to value 1, so a fresh state has two
    /// distinct reference values per axis but no pixels.
    /// </summary>
    public CalibrationPoint X1 { get; set; } = new(null, 0);
    public CalibrationPoint X2 { get; set; } = new(null, 1);
    public CalibrationPoint Y1 { get; set; } = new(null, 0);
    public CalibrationPoint Y2 { get; set; } = new(null, 1);
    public bool LogX { get; set; }
    public bool LogY { get; set; }
}

public sealed class DataPointModel
{
    public string Id { get; set; } = "";
    /// <summary>
    /// NaN separates a point with no data coordinate from a real 0. Because NaN never equals
    /// itself, test it with double.IsNaN.
    /// </summary>
    public double X { get; set; } = double.NaN;
    public double Y { get; set; } = double.NaN;
    public double PixelX { get; set; }
    public double PixelY { get; set; }
    public string Source { get; set; } = "manual";
}

public sealed class DatasetModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#2271D1";
    public bool Visible { get; set; } = true;
    public List<DataPointModel> Points { get; set; } = new();
}

public sealed class DatasetItemView
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string PointSummary { get; set; } = "";
    public Brush ColorBrush { get; set; } = Brushes.DodgerBlue;
}

/// <summary>
/// Every display field is a string, while DatasetId and PointIndex keep the raw key that links the
/// row back to its point.
/// </summary>
public sealed class DataRowView
{
    public string DatasetId { get; set; } = "";
    public int PointIndex { get; set; }
    public string Index { get; set; } = "";
    public string DatasetName { get; set; } = "";
    public string X { get; set; } = "";
    public string Y { get; set; } = "";
    public string PixelX { get; set; } = "";
    public string PixelY { get; set; } = "";
    public string Source { get; set; } = "";
}

public sealed class AxisMeta
{
    public string XName { get; set; } = "X";
    public string XUnit { get; set; } = "";
    public string YName { get; set; } = "Y";
    public string YUnit { get; set; } = "";
}

public sealed class ProjectDto
{
    public int Version { get; set; }
    public string ImageName { get; set; } = "";
    public string ImagePngBase64 { get; set; } = "";
    public RectD? Roi { get; set; }
    public AxisMeta AxisMeta { get; set; } = new();
    public CalibrationState Calibration { get; set; } = new();
    public List<DatasetModel> Datasets { get; set; } = new();
    public string ActiveDatasetId { get; set; } = "";
    /// <summary>
    /// Each target colour channel is a byte, which limits it to the range 0 to 255.
    /// </summary>
    public byte TargetR { get; set; }
    public byte TargetG { get; set; }
    public byte TargetB { get; set; }
    public int Tolerance { get; set; }
    public int SampleStep { get; set; }
    public int SmoothWindow { get; set; }
    public string ExtractionMode { get; set; } = "auto";
    public List<PixelPoint> MeasurePoints { get; set; } = new();
    public SelectedPointRef? SelectedPoint { get; set; }
    /// <summary>
    /// JsonElement keeps these sections as raw JSON without a typed schema, and they stay null when
    /// the property is absent.
    /// </summary>
    public JsonElement? Provenance { get; set; }
    public JsonElement? FigureLibrary { get; set; }
}
