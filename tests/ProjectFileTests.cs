/*
 * Checks that ProjectFile.Read accepts two JSON layouts and maps both onto the same project
 * fields. The first is the native layout, made by serializing a ProjectDto with
 * ProjectFile.Options. The second is the web workspace layout, taken from the WebProject sample.
 * Web tests either read that sample as it stands or first change one property through JsonNode.
 * This shows which input values are coerced into range and which are refused with an exception.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using AstraTracePro.Desktop;

namespace AstraTracePro.Tests;

public class ProjectFileTests
{
    /// <summary>
    /// Web-layout sample with values chosen to test the mapping: y1 has a null pixel, targetColor
    /// holds the out-of-range channels 300 and -5, and extractionMode is "bars".
    /// </summary>
    const string WebProject = """
        {
          "imageDataUrl": "data:image/png;base64,iVBORw0KGgo=",
          "imageName": "figure.png",
          "calibration": {
            "x1": { "px": { "x": 10, "y": 200 }, "value": 0 },
            "x2": { "px": { "x": 310, "y": 200 }, "value": 100 },
            "y1": { "px": null, "value": 1 },
            "y2": { "px": { "x": 10, "y": 20 }, "value": 1000 },
            "logX": false,
            "logY": true
          },
          "targetColor": [300, -5, 128],
          "tolerance": 60,
          "sampleStep": 6,
          "smoothWindow": 9,
          "activeDatasetId": "d1",
          "extractionMode": "bars",
          "axisMeta": { "xName": "Time", "xUnit": "s", "yName": "Signal", "yUnit": "mV" },
          "provenance": { "paper": "Smith 2020", "page": 3 },
          "figureLibrary": [{ "id": "f1" }],
          "roi": { "x": 5, "y": 6, "w": 70, "h": 80 },
          "datasets": [
            { "id": "d1", "name": "A", "color": "#E45545", "visible": false,
              "points": [{ "pxX": 12.5, "pxY": 40, "source": "auto" }, { "pxX": 20, "pxY": 41, "source": "manual" }] }
          ]
        }
        """;

    [Fact]
    public void NativeProjectReadsBackWhole()
    {
        // Native case with a Y1 that has no pixel, so a null calibration pixel must survive. The
        // point carries only pixel coordinates and no data values.
        var saved = new ProjectDto
        {
            Version = 3,
            ImageName = "scan.png",
            ImagePngBase64 = "AAEC",
            Roi = new RectD(1, 2, 30, 40),
            Calibration = new CalibrationState
            {
                X1 = new(new PixelPoint(160, 758), 0), X2 = new(new PixelPoint(1240, 758), 100),
                Y1 = new(null, 0), Y2 = new(new PixelPoint(160, 130), 1), LogY = true
            },
            Datasets = [new DatasetModel
            {
                Id = "d1", Name = "Blue", Color = "#2271D1",
                Points = [new DataPointModel { Id = "p1", PixelX = 700, PixelY = 444, Source = "manual" }]
            }],
            ActiveDatasetId = "d1",
            SelectedPoint = new SelectedPointRef("d1", 0),
            Provenance = JsonDocument.Parse("""{"paper":"Smith 2020","page":3}""").RootElement
        };

        // Round trip: the ProjectDto is serialized with ProjectFile.Options, and the resulting
        // text is handed back to Read.
        var read = ProjectFile.Read(JsonSerializer.Serialize(saved, ProjectFile.Options));

        Assert.Equal("scan.png", read.ImageName);
        Assert.Equal("AAEC", read.ImagePngBase64);
        Assert.Equal(new RectD(1, 2, 30, 40), read.Roi);
        Assert.Equal(new PixelPoint(1240, 758), read.Calibration.X2.Pixel);
        Assert.Equal(100, read.Calibration.X2.Value);
        Assert.Null(read.Calibration.Y1.Pixel);
        Assert.True(read.Calibration.LogY);
        Assert.Equal(new SelectedPointRef("d1", 0), read.SelectedPoint);
        var point = Assert.Single(Assert.Single(read.Datasets).Points);
        Assert.Equal((700.0, 444.0), (point.PixelX, point.PixelY));
        // X and Y come back as NaN because only the pixel position of the point is written and
        // read.
        Assert.True(double.IsNaN(point.X) && double.IsNaN(point.Y));
        // Provenance is kept as a raw JsonElement, so its nested properties read back as they were
        // saved.
        Assert.Equal("Smith 2020", read.Provenance!.Value.GetProperty("paper").GetString());
    }

    [Fact]
    public void WebProjectMapsEveryField()
    {
        var project = ProjectFile.Read(WebProject);

        Assert.Equal("figure.png", project.ImageName);
        // The base64 payload is taken from the data URL with its "data:image/png;base64," prefix
        // removed.
        Assert.Equal("iVBORw0KGgo=", project.ImagePngBase64);
        Assert.Equal(new PixelPoint(310, 200), project.Calibration.X2.Pixel);
        Assert.Equal(100, project.Calibration.X2.Value);
        Assert.Null(project.Calibration.Y1.Pixel);
        Assert.Equal(1000, project.Calibration.Y2.Value);
        Assert.False(project.Calibration.LogX);
        Assert.True(project.Calibration.LogY);
        // Colour channels are clamped to 0..255: 300 becomes 255, -5 becomes 0 and 128 is kept.
        Assert.Equal((255, 0, 128), ((int)project.TargetR, (int)project.TargetG, (int)project.TargetB));
        Assert.Equal((60, 6, 9), (project.Tolerance, project.SampleStep, project.SmoothWindow));
        Assert.Equal(new RectD(5, 6, 70, 80), project.Roi);
        Assert.Equal("mV", project.AxisMeta.YUnit);
        Assert.Equal("d1", project.ActiveDatasetId);
        var dataset = Assert.Single(project.Datasets);
        Assert.Equal(("d1", "A", "#E45545", false), (dataset.Id, dataset.Name, dataset.Color, dataset.Visible));
        Assert.Equal([(12.5, 40.0, "auto"), (20.0, 41.0, "manual")], dataset.Points.Select(p => (p.PixelX, p.PixelY, p.Source)));
        Assert.Equal(3, project.Provenance!.Value.GetProperty("page").GetInt32());
        Assert.Equal("f1", project.FigureLibrary!.Value[0].GetProperty("id").GetString());
        Assert.Equal("bars", project.ExtractionMode);
        // A mode other than those Read keeps, here "spline", falls back to "auto".
        Assert.Equal("auto", ProjectFile.Read(WebProject.Replace("\"bars\"", "\"spline\"")).ExtractionMode);
    }

    /// <summary>
    /// A data URL without the base64 marker, and a colour with four channels instead of three, both
    /// make Read throw InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("imageDataUrl", "\"data:image/png,rawbytes\"")]
    [InlineData("targetColor", "[34, 113, 209, 255]")]
    public void WebProjectWithBadImageOrColourIsRejected(string property, string value)
    {
        var node = JsonNode.Parse(WebProject)!;
        node[property] = JsonNode.Parse(value);
        Assert.Throws<InvalidDataException>(() => ProjectFile.Read(node.ToJsonString()));
    }

    [Fact]
    public void WebProjectMissingRequiredPropertyThrows()
    {
        var node = JsonNode.Parse(WebProject)!;
        node.AsObject().Remove("tolerance");
        // A missing required web property such as tolerance surfaces as KeyNotFoundException, not
        // as InvalidDataException.
        Assert.Throws<KeyNotFoundException>(() => ProjectFile.Read(node.ToJsonString()));
    }
}
