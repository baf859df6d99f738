/*
 * Turns project JSON text into a ProjectDto. If the root has no imageDataUrl property, the whole
 * text is deserialized straight into the DTO with the shared options. Otherwise the root is walked
 * field by field. The base64 payload of a data:image URL becomes ImagePngBase64, and calibration,
 * colour, sampling settings, optional extras and datasets are copied into a version-3 DTO. A
 * missing required property makes GetProperty throw. A bad image URL or colour array throws
 * InvalidDataException.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AstraTracePro.Desktop;

internal static class ProjectFile
{
    /// <summary>
    /// Property names match case-insensitively, NaN and Infinity literals are accepted as numbers,
    /// and output is indented. The AxisMeta branch below reuses these options.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        WriteIndented = true
    };

    internal static ProjectDto Read(string text)
    {
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        if (!root.TryGetProperty("imageDataUrl", out var dataUrlElement))
            return JsonSerializer.Deserialize<ProjectDto>(text, Options)
                ?? throw new InvalidDataException("项目文件格式无效。");

        var dataUrl = dataUrlElement.GetString() ?? "";
        var comma = dataUrl.IndexOf(',');
        // For "data:image/png;base64,AAAA" the comma is at index 21, the prefix before it ends
        // with ";base64", and the payload taken later starts at index 22.
        if (!dataUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) ||
            comma < 0 || !dataUrl[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("项目缺少有效的嵌入图像。");

        var calibration = root.GetProperty("calibration");
        // A calibration point whose px is absent or JSON null keeps a null pixel position but
        // still requires a numeric value.
        CalibrationPoint Cal(string key)
        {
            var point = calibration.GetProperty(key);
            PixelPoint? px = null;
            if (point.TryGetProperty("px", out var pxElement) && pxElement.ValueKind != JsonValueKind.Null)
                px = new PixelPoint(pxElement.GetProperty("x").GetDouble(), pxElement.GetProperty("y").GetDouble());
            return new CalibrationPoint(px, point.GetProperty("value").GetDouble());
        }

        var colors = root.GetProperty("targetColor");
        // Each channel is read as an integer and clamped, so 300 becomes 255 and -5 becomes 0,
        // before the length check requires exactly three.
        var target = colors.EnumerateArray()
            .Select(p => (byte)Math.Clamp(p.GetInt32(), 0, 255))
            .ToArray();
        if (target.Length != 3)
            throw new InvalidDataException("曲线颜色无效。");

        var project = new ProjectDto
        {
            Version = 3,
            ImageName = root.GetProperty("imageName").GetString() ?? "导入图像",
            ImagePngBase64 = dataUrl[(comma + 1)..],
            Calibration = new CalibrationState
            {
                X1 = Cal("x1"), X2 = Cal("x2"), Y1 = Cal("y1"), Y2 = Cal("y2"),
                LogX = calibration.GetProperty("logX").GetBoolean(),
                LogY = calibration.GetProperty("logY").GetBoolean()
            },
            TargetR = target[0], TargetG = target[1], TargetB = target[2],
            Tolerance = root.GetProperty("tolerance").GetInt32(),
            SampleStep = root.GetProperty("sampleStep").GetInt32(),
            SmoothWindow = root.GetProperty("smoothWindow").GetInt32(),
            ActiveDatasetId = root.GetProperty("activeDatasetId").GetString() ?? ""
        };
        if (root.TryGetProperty("extractionMode", out var exModeElement))
        {
            var exMode = exModeElement.GetString();
            // Any other string, including null, falls back to "auto".
            project.ExtractionMode = exMode == "bars" || exMode == "continuous"
                ? exMode : "auto";
        }
        if (root.TryGetProperty("axisMeta", out var axisMetaElement))
            project.AxisMeta = JsonSerializer.Deserialize<AxisMeta>(axisMetaElement.GetRawText(), Options);
        if (root.TryGetProperty("provenance", out var provenanceElement))
            project.Provenance = provenanceElement.Clone();
        if (root.TryGetProperty("figureLibrary", out var figureLibraryElement))
            project.FigureLibrary = figureLibraryElement.Clone();
        // Optional v3 extraction ROI (back-compatible: older projects omit it)
        if (root.TryGetProperty("roi", out var roiElement) &&
            roiElement.ValueKind != JsonValueKind.Null)
        {
            project.Roi = new RectD(
                roiElement.GetProperty("x").GetDouble(),
                roiElement.GetProperty("y").GetDouble(),
                roiElement.GetProperty("w").GetDouble(),
                roiElement.GetProperty("h").GetDouble());
        }
        foreach (var datasetElement in root.GetProperty("datasets").EnumerateArray())
        {
            var dataset = new DatasetModel
            {
                Id = datasetElement.GetProperty("id").GetString() ?? Guid.NewGuid().ToString("N"),
                Name = datasetElement.GetProperty("name").GetString() ?? "数据集",
                Color = datasetElement.GetProperty("color").GetString() ?? "#2271D1",
                Visible = datasetElement.GetProperty("visible").GetBoolean()
            };
            foreach (var pointElement in datasetElement.GetProperty("points").EnumerateArray())
            {
                dataset.Points.Add(new DataPointModel
                {
                    Id = Guid.NewGuid().ToString("N"),
                    PixelX = pointElement.GetProperty("pxX").GetDouble(),
                    PixelY = pointElement.GetProperty("pxY").GetDouble(),
                    Source = pointElement.GetProperty("source").GetString() ?? "manual"
                });
            }
            project.Datasets.Add(dataset);
        }
        return project;
    }
}
