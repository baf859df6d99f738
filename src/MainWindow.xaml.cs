/*
 * Turns a chart image into numeric data. An image is loaded, four calibration clicks map pixels to
 * axis values, and points are added by hand or by a colour-matching column tracer, then fitted,
 * resampled and exported. All project state lives in fields of this window, and the mouse,
 * keyboard and control handlers change it. Most edits first call Checkpoint, which serializes the
 * state without the image onto an undo stack, and then call RefreshAll, which rewrites the panels
 * and rebuilds the overlay from scratch. The flags _uiReady, _syncing, _restoringHistory and
 * _updatingTable keep control updates made by code from feeding back into the handlers.
 */
#nullable disable
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace AstraTracePro.Desktop;

public partial class MainWindow : Window
{
  /// <summary>
  /// Calibration clicks advance through this order; PlaceCalibrationPoint stops on the last key, so
  /// clicks after Y2 keep moving Y2.
  /// </summary>
  private static readonly string[] CalibrationOrder = { "x1", "x2", "y1", "y2" };
  /// <summary>
  /// New datasets take colours from this palette by index modulo its length, so the ninth dataset
  /// reuses the first colour.
  /// </summary>
  private static readonly string[] DatasetColors = { "#2271D1", "#E45545", "#00A878", "#D8951F", "#7C5CFF", "#0F9FA8", "#C2418C", "#2F6F4E" };
  /// <summary>
  /// Shared by project files and undo snapshots. Named floating literals are required because
  /// uncalibrated points carry NaN in X and Y, and System.Text.Json refuses to write NaN without
  /// this option.
  /// </summary>
  private static readonly JsonSerializerOptions ProjectJsonOptions = new()
  {
    WriteIndented = true,
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
  };

  /// <summary>
  /// This instance is readonly; loading and undo copy values into it field by field instead of
  /// replacing it.
  /// </summary>
  private readonly CalibrationState _calibration = new();
  private AxisMeta _axisMeta = new();
  private string _extractionMode = "auto";
  /// <summary>
  /// Both JSON values are carried through save and load as they are; when provenance describes
  /// categories, DataToPixel and AssignData snap X to category positions.
  /// </summary>
  private JsonElement? _provenance;
  private JsonElement? _figureLibrary;
  private readonly List<DatasetModel> _datasets = new();
  private readonly List<PixelPoint> _measurePoints = new();
  private readonly List<string> _log = new();
  /// <summary>
  /// BGRA copy of the decoded image, four bytes per pixel, which GetPixel and the tracer read
  /// directly.
  /// </summary>
  private byte[] _pixels = Array.Empty<byte>();
  private byte[] _imagePngBytes = Array.Empty<byte>();
  private BitmapSource _bitmap;
  private string _imageName = "Demo curve";
  /// <summary>
  /// _stride is always width times four because LoadBitmapFromBytes converts every image to Bgra32.
  /// </summary>
  private int _pixelWidth, _pixelHeight, _stride;
  private ToolMode _mode = ToolMode.Pan;
  /// <summary>
  /// Calibration key that the next click in calibrate mode will place.
  /// </summary>
  private string _activeCalibrationKey = "x1";
  private string _activeDatasetId = "";
  /// <summary>
  /// Holds a dataset id and a list index, so inserting, removing or reordering that dataset's
  /// points makes it refer to another point; the handlers that do so reset it.
  /// </summary>
  private SelectedPointRef? _selectedPoint;
  /// <summary>
  /// Trace region in image pixels; null makes TraceRoi fall back to the calibration box or the
  /// whole image.
  /// </summary>
  private RectD? _roi;
  /// <summary>
  /// _uiReady stays false until the constructor ends, so RefreshAll and Checkpoint do nothing
  /// before then; _syncing and _updatingTable are raised while code writes controls, so their
  /// change handlers skip.
  /// </summary>
  private bool _uiReady, _syncing, _updatingTable;
  /// <summary>
  /// A point maps to screen as offset plus image coordinate times _scale, in both axes.
  /// </summary>
  private double _scale = 1, _offsetX, _offsetY;
  private const double MinZoom = 0.035, MaxZoom = 18.0;
  /// <summary>
  /// _restoringHistory blocks Checkpoint during undo and redo, and tells ApplyProjectState to keep
  /// the current figure library.
  /// </summary>
  private bool _isDragging, _restoringHistory;
  private DragKind _dragKind = DragKind.None;
  private Point _lastPanScreen;
  private PixelPoint _roiStart, _pointerImage;
  private SelectedPointRef? _draggedPoint;
  /// <summary>
  /// The default target colour equals the first palette entry written as bytes.
  /// </summary>
  private byte _targetR = 34, _targetG = 113, _targetB = 209;
  /// <summary>
  /// Defaults for the tracer; loaded projects are clamped to tolerance 4 to 130, step 1 to 12 and
  /// an odd smoothing window of 1 to 21.
  /// </summary>
  private int _tolerance = 44, _sampleStep = 3, _smoothWindow = 5;
  private bool _traceBusy;
  /// <summary>
  /// Non-null only while RunAutoTrace is running; Esc cancels through it.
  /// </summary>
  private CancellationTokenSource _traceCancellation;
  private IProgress<int> _traceProgress;
  private readonly List<HistoryEntry> _undo = new(), _redo = new();
  /// <summary>
  /// Non-null while a view animation runs, so AnimateZoomAt can chain from the pending target
  /// rather than from an intermediate frame.
  /// </summary>
  private (double Scale, double X, double Y)? _viewAnimationTarget;
  private (double Scale, double X, double Y) _viewAnimationFrom;
  private long _viewAnimationStarted;
  /// <summary>
  /// Data is a serialized project snapshot without the image; Label names the edit in tooltips and
  /// the log.
  /// </summary>
  private sealed record HistoryEntry(string Data, string Label);

  public MainWindow()
  {
    InitializeComponent();
    // CompositionTarget.Rendering is a static event, so the frame handler is detached when the
    // window closes.
    Closed += (_, _) => StopViewAnimation();
    // Runs before _uiReady is set, so the refresh calls inside do nothing while controls are still
    // being set up.
    AddDataset("Dataset 1", DatasetColors[0]);
    _uiReady = true;
  }

  private void OnLoaded(object sender, RoutedEventArgs e)
  {
    // Every viewport resize refits the image, replacing whatever zoom and pan the user had set.
    SurfaceViewport.SizeChanged += (_, _) => { if (_bitmap is not null) FitImageToView(); };
    LoadDemo();
    SetMode(ToolMode.Pan);
    SurfaceViewport.Focus();
    RedrawOverlay();
  }

  /// <summary>
  /// Builds a DTO that refers to the live lists and calibration object; callers serialize it at
  /// once. Passing false leaves out the image bytes and the figure library, which keeps undo
  /// snapshots small.
  /// </summary>
  private ProjectDto CreateProjectDto(bool includeImage = true) => new()
  {
    Version = 3, ImageName = _imageName, AxisMeta = _axisMeta,
    ExtractionMode = _extractionMode, Provenance = _provenance,
    FigureLibrary = includeImage ? _figureLibrary : null,
    ImagePngBase64 = includeImage ? Convert.ToBase64String(_imagePngBytes) : "",
    Calibration = _calibration, Roi = _roi,
    TargetR = _targetR, TargetG = _targetG, TargetB = _targetB,
    Tolerance = _tolerance, SampleStep = _sampleStep, SmoothWindow = _smoothWindow,
    Datasets = _datasets, ActiveDatasetId = _activeDatasetId,
    SelectedPoint = _selectedPoint, MeasurePoints = _measurePoints
  };

  private void Checkpoint(string label)
  {
    // Checkpoint is called before a change is made, so the snapshot holds the state to return to;
    // nothing is recorded during setup, control syncing or a restore.
    if (!_uiReady || _syncing || _restoringHistory) return;
    string current = JsonSerializer.Serialize(CreateProjectDto(false), ProjectJsonOptions);
    // A snapshot equal to the last entry is not added twice. Oldest entries are then removed until
    // at most 60 remain and the text, counted at two bytes per char, stays under 32 MB; at least
    // one entry is kept even if it alone is larger.
    if (_undo.Count == 0 || _undo[^1].Data != current) _undo.Add(new(current, label));
    while (_undo.Count > 60 || (_undo.Count > 1 && _undo.Sum(item => item.Data.Length * 2L) > 32L * 1024 * 1024)) _undo.RemoveAt(0);
    // Any recorded edit marks the shown fit as stale.
    FitStateText.Text = "待计算";
    FitOutputText.Text = "数据或参数已变化，请重新计算拟合。";
    // A new edit starts a new branch, so the redo stack is discarded.
    _redo.Clear();
    UpdateHistoryButtons();
  }

  private void UpdateHistoryButtons()
  {
    // Both buttons stay disabled while a trace runs, because restoring would replace the dataset
    // the trace will write into.
    UndoButton.IsEnabled = !_traceBusy && _undo.Count > 0;
    RedoButton.IsEnabled = !_traceBusy && _redo.Count > 0;
    UndoButton.ToolTip = _undo.Count > 0 ? $"撤销：{_undo[^1].Label} (Ctrl Z)" : "没有可撤销的操作";
    RedoButton.ToolTip = _redo.Count > 0 ? $"重做：{_redo[^1].Label} (Ctrl Shift Z)" : "没有可重做的操作";
  }

  private void RestoreHistory(bool redo)
  {
    // Undo and redo share this code with the two stacks swapped.
    var source = redo ? _redo : _undo;
    var target = redo ? _undo : _redo;
    if (source.Count == 0 || _traceBusy) return;
    var item = source[^1]; source.RemoveAt(source.Count - 1);
    // The current state is pushed onto the opposite stack under the same label, so the reverse
    // operation returns to it.
    target.Add(new(JsonSerializer.Serialize(CreateProjectDto(false), ProjectJsonOptions), item.Label));
    var dto = JsonSerializer.Deserialize<ProjectDto>(item.Data, ProjectJsonOptions);
    // Raised before applying so that ApplyProjectState keeps the figure library, which snapshots
    // leave out.
    _restoringHistory = true;
    try
    {
      ApplyProjectState(dto);
      // Point X and Y are rebuilt from their pixel coordinates under the restored calibration,
      // then the calibration text boxes are rewritten.
      RecomputeAllData(); UpdateCalibrationInputs();
      _syncing = true;
      // Sliders are set under _syncing so that TracingOption_Changed does not record a new
      // checkpoint in the middle of a restore.
      ToleranceSlider.Value = _tolerance; SampleStepSlider.Value = _sampleStep; SmoothSlider.Value = _smoothWindow;
      _syncing = false;
      FitStateText.Text = "待计算"; FitOutputText.Text = "数据已变化，请重新计算拟合";
      RefreshAll(); UpdateHistoryButtons(); Log((redo ? "重做：" : "撤销：") + item.Label);
    }
    finally { _syncing = false; _restoringHistory = false; }
  }

  private void ApplyProjectState(ProjectDto dto)
  {
    // Values are copied into the existing calibration object field by field; the object itself is
    // never replaced.
    _calibration.X1 = dto.Calibration.X1; _calibration.X2 = dto.Calibration.X2;
    _calibration.Y1 = dto.Calibration.Y1; _calibration.Y2 = dto.Calibration.Y2;
    _calibration.LogX = dto.Calibration.LogX; _calibration.LogY = dto.Calibration.LogY;
    // Any extraction mode other than the two known names becomes auto.
    _extractionMode = dto.ExtractionMode is "bars" or "continuous" ? dto.ExtractionMode : "auto";
    _axisMeta = dto.AxisMeta ?? new(); _provenance = dto.Provenance;
    // A null library keeps the current one during undo or redo, because snapshots omit it; on
    // import, null clears it.
    _figureLibrary = dto.FigureLibrary ?? (_restoringHistory ? _figureLibrary : null);
    _roi = dto.Roi;
    _targetR = dto.TargetR; _targetG = dto.TargetG; _targetB = dto.TargetB;
    // Loaded tracer settings are clamped, and the smoothing window is forced odd; for example 22
    // clamps to 21, and 8 becomes 9.
    _tolerance = Math.Clamp(dto.Tolerance, 4, 130); _sampleStep = Math.Clamp(dto.SampleStep, 1, 12); _smoothWindow = MakeOdd(Math.Clamp(dto.SmoothWindow, 1, 21));
    // The DTO's dataset objects are adopted directly, not copied.
    _datasets.Clear(); _datasets.AddRange(dto.Datasets);
    // At least one dataset always exists after loading, which ActiveDataset and the delete handler
    // rely on.
    if (_datasets.Count == 0) AddDataset("数据集 1", DatasetColors[0]);
    // An active id that names no dataset falls back to the first dataset.
    _activeDatasetId = DatasetById(dto.ActiveDatasetId) is null ? _datasets[0].Id : dto.ActiveDatasetId;
    _selectedPoint = dto.SelectedPoint;
    _measurePoints.Clear(); _measurePoints.AddRange(dto.MeasurePoints);
  }

  /// <summary>
  /// Used whenever a new image or project replaces the current one, since old snapshots would refer
  /// to another image.
  /// </summary>
  private void ResetHistory() { _undo.Clear(); _redo.Clear(); UpdateHistoryButtons(); }

  private void UndoButton_Click(object sender, RoutedEventArgs e) => RestoreHistory(false);
  private void RedoButton_Click(object sender, RoutedEventArgs e) => RestoreHistory(true);
  private void WorkflowTrace_Click(object sender, RoutedEventArgs e) => SetMode(ToolMode.Sample);
  private void ActiveOnlyBox_Changed(object sender, RoutedEventArgs e) { if (_uiReady) RefreshTable(); }

  private void InspectorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    // SelectionChanged bubbles up from selectors nested inside the tabs, such as the dataset list
    // and grid, so only the tab control's own changes are handled.
    if (!_uiReady || !ReferenceEquals(e.OriginalSource, InspectorTabs)) return;
    RedrawOverlay();
    // The fade-in is skipped when the system turns client-area animations off.
    if (!SystemParameters.ClientAreaAnimation) return;
    if (InspectorTabs.SelectedContent is FrameworkElement content)
      content.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
        0, 1, TimeSpan.FromMilliseconds(180))
      { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
  }

  private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
  {
    // While a trace runs, every key except Esc is ignored, and Esc cancels the trace.
    if (_traceBusy)
    {
      if (e.Key == Key.Escape) { _traceCancellation?.Cancel(); e.Handled = true; }
      return;
    }
    bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
    // Ctrl Z, Ctrl Y and Ctrl V are left to text boxes and combo boxes when they have focus, but
    // Ctrl S and Ctrl O work everywhere.
    bool textFocused = Keyboard.FocusedElement is TextBox or ComboBox;
    if (ctrl)
    {
      if (e.Key == Key.S) { SaveProjectButton_Click(this, e); e.Handled = true; return; }
      if (e.Key == Key.O) { OpenProjectButton_Click(this, e); e.Handled = true; return; }
      // Ctrl Shift Z redoes; plain Ctrl Z undoes.
      if (!textFocused && e.Key == Key.Z) { RestoreHistory(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); e.Handled = true; return; }
      if (!textFocused && e.Key == Key.Y) { RestoreHistory(true); e.Handled = true; return; }
      if (!textFocused && e.Key == Key.V) { PasteImage(); e.Handled = true; }
      return;
    }
    // Single-letter tool keys would otherwise steal typed characters, so they are ignored while
    // text has focus or Alt is held.
    if (textFocused || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) return;
    // Plain V selects the pan tool, while Ctrl V was already handled above as paste.
    var tools = new Dictionary<Key, ToolMode>
    {
      [Key.V] = ToolMode.Pan, [Key.C] = ToolMode.Calibrate, [Key.P] = ToolMode.Manual,
      [Key.I] = ToolMode.Sample, [Key.R] = ToolMode.Roi, [Key.M] = ToolMode.Measure
    };
    if (tools.TryGetValue(e.Key, out var tool)) { SetMode(tool); e.Handled = true; return; }
    if (e.Key == Key.F1) { HelpButton_Click(this, e); e.Handled = true; return; }
    if (e.Key == Key.F) { FitImageToView(true); e.Handled = true; return; }
    if (e.Key == Key.OemPlus || e.Key == Key.Add) { ZoomAtCenter(1.22); e.Handled = true; return; }
    if (e.Key == Key.OemMinus || e.Key == Key.Subtract) { ZoomAtCenter(0.82); e.Handled = true; }
  }

  private void PasteImage()
  {
    try
    {
      if (!Clipboard.ContainsImage()) { StatusText.Text = "剪贴板中没有图像"; return; }
      var image = Clipboard.GetImage();
      // The clipboard bitmap is encoded to PNG bytes so that it goes through the same loader as
      // files and can be saved inside a project.
      var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
      using var ms = new MemoryStream(); encoder.Save(ms);
      var bytes = ms.ToArray();
      // The current datasets, calibration and history are discarded before the new image is shown.
      ResetForImage();
      LoadBitmapFromBytes(bytes, "剪贴板图像", true);
      UpdateCalibrationInputs(); RefreshAll(); SetMode(ToolMode.Calibrate);
      Log("已粘贴剪贴板图像");
    }
    catch (Exception ex) { MessageBox.Show(this, "图像粘贴失败：" + ex.Message, "AstraTrace Pro"); }
  }

  private void ResetForImage()
  {
    // Resets to one empty dataset.
    _datasets.Clear(); AddDataset("数据集 1", DatasetColors[0]);
    _axisMeta = new(); _provenance = null; _figureLibrary = null;
    _selectedPoint = null; _measurePoints.Clear(); _roi = null;
    // Calibration pixels are cleared while the values reset to 0 and 1, so a new image needs four
    // clicks before any transform exists.
    _calibration.X1 = new(null, 0); _calibration.X2 = new(null, 1);
    _calibration.Y1 = new(null, 0); _calibration.Y2 = new(null, 1);
    _calibration.LogX = false; _calibration.LogY = false; _activeCalibrationKey = "x1";
    ResetHistory();
  }

  private void ShowInspector(bool open)
  {
    // Read before the width changes, so the fade runs only when the panel actually opens.
    bool wasClosed = InspectorColumn.Width.Value == 0;
    InspectorColumn.Width = new GridLength(open ? 300 : 0);
    if (open && wasClosed && SystemParameters.ClientAreaAnimation)
      InspectorPanelRoot.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
        0, 1, TimeSpan.FromMilliseconds(220))
      { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
    // The trace region's visibility depends on whether the inspector is open, so the overlay is
    // redrawn.
    RedrawOverlay();
  }
  private void SourcesButton_Click(object sender, RoutedEventArgs e) => ShowInspector(true);
  private void ParametersButton_Click(object sender, RoutedEventArgs e) => ShowInspector(InspectorColumn.Width.Value == 0);
  /// <summary>
  /// Toggles the data panel between hidden and 214 units tall.
  /// </summary>
  private void DataViewButton_Click(object sender, RoutedEventArgs e) => DataPanelRow.Height = new GridLength(DataPanelRow.Height.Value > 0 ? 0 : 214);

  private void ArticleWorkspaceButton_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      // Sends the full project, image included, as JSON text.
      WebWorkspace.Open(null, JsonSerializer.Serialize(CreateProjectDto(true), ProjectJsonOptions));
    }
    catch (Exception ex) { MessageBox.Show(this, ex.Message, "文章工作台", MessageBoxButton.OK, MessageBoxImage.Error); }
  }

  private void AxisMeta_Changed(object sender, RoutedEventArgs e)
  {
    if (!_uiReady || _syncing) return;
    // The checkpoint comes before the text is read, so undo restores the previous names and units.
    Checkpoint("修改轴名称与单位");
    // Replaced as a whole from the trimmed text of all four boxes, whichever one changed.
    _axisMeta = new()
    {
      XName = XAxisNameBox.Text.Trim(), XUnit = XAxisUnitBox.Text.Trim(),
      YName = YAxisNameBox.Text.Trim(), YUnit = YAxisUnitBox.Text.Trim()
    };
    RefreshAll();
  }

  private void HelpButton_Click(object sender, RoutedEventArgs e)
  {
    MessageBox.Show(this,
      "先载入图像，完成 X1、X2、Y1、Y2 四点校准，再手动取点或自动追踪。\n\nV 移动 · C 校准 · P 取点 · I 取色 · R 区域 · M 测量\nF 适合窗口 · +/- 缩放\nCtrl Z 撤销 · Ctrl Shift Z / Ctrl Y 重做\nCtrl S 保存项目 · Ctrl O 打开项目 · Ctrl V 粘贴图像\n方向键微调数据点 · Shift + 方向键大步微调 · Delete 删除点\n自动追踪时按 Esc 取消\nF1 显示帮助",
      "AstraTrace Pro · 快捷键与帮助", MessageBoxButton.OK, MessageBoxImage.Information);
  }

  private void RenameDatasetButton_Click(object sender, RoutedEventArgs e)
  {
    var ds = ActiveDataset(); if (ds is null) return;
    // MaxLength 80 matches the 80-character cut that ValidateProject applies to loaded names.
    var input = new TextBox { Text = ds.Name, Margin = new Thickness(0, 16, 0, 20), Height = 40, MaxLength = 80, VerticalContentAlignment = VerticalAlignment.Center };
    var ok = new Button { Content = "保存名称", Width = 110, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
    var panel = new StackPanel { Margin = new Thickness(24) };
    panel.Children.Add(new TextBlock { Text = "重命名数据集", FontSize = 20, FontWeight = FontWeights.SemiBold });
    panel.Children.Add(input); panel.Children.Add(ok);
    var dialog = new Window { Owner = this, Title="重命名数据集", Content=panel, Width=380, Height=220, ResizeMode=ResizeMode.NoResize, WindowStartupLocation=WindowStartupLocation.CenterOwner, Background=(Brush)FindResource("PanelBrush") };
    // Blank input does nothing and leaves the dialog open; a checkpoint is recorded only when a
    // name is actually stored.
    ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) { Checkpoint("重命名数据集"); ds.Name=input.Text.Trim(); dialog.DialogResult=true; } };
    dialog.Loaded += (_,_) => { input.Focus(); input.SelectAll(); };
    if (dialog.ShowDialog()==true) { RefreshAll(); Log("重命名为 " + ds.Name); }
  }

  private void ApplyPointButton_Click(object sender, RoutedEventArgs e)
  {
    // Does nothing when no point is selected or the selection no longer points inside its dataset.
    if (_selectedPoint is not { } selected || GetPoint(selected) is not { } point) return;
    // Text that does not parse becomes NaN, which the check below rejects.
    double xValue=ParseDouble(EditPointXBox.Text, double.NaN), yValue=ParseDouble(EditPointYBox.Text, double.NaN);
    // Maps the typed values back to pixels; this is null when calibration is incomplete or a
    // log-axis value is not positive.
    var pixel=DataToPixel(new(xValue,yValue));
    if (!Finite(xValue) || !Finite(yValue) || pixel is null || !IsInsideImage(pixel.Value))
    {
      PointEditHintText.Text="坐标必须有效，且位于校准后的图像范围内。";
      PointEditHintText.Foreground=(Brush)FindResource("ErrorBrush"); return;
    }
    Checkpoint("精确编辑数据点");
    // X and Y are recomputed from the new pixel, so with category snapping the stored X becomes a
    // category index rather than the typed value.
    point.PixelX=pixel.Value.X; point.PixelY=pixel.Value.Y; AssignData(point); RefreshAll(); Log("数据点坐标已更新");
  }

  private void LoadDemo()
  {
    // The demo replaces everything, so old undo entries are dropped first.
    ResetHistory();
    _axisMeta = new();
    _provenance = null;
    _figureLibrary = null;
    _imagePngBytes = CreateDemoImagePng();
    // These pixels match the demo plot's corners: X1 and Y1 share the bottom-left origin (160,
    // 758), X2 sits at the bottom-right and Y2 at the top-left. So X runs 0 to 100 across 1080 px
    // and Y runs 0 to 1 across 628 px.
    _calibration.X1 = new(new PixelPoint(160, 758), 0);
    _calibration.X2 = new(new PixelPoint(1240, 758), 100);
    _calibration.Y1 = new(new PixelPoint(160, 758), 0);
    _calibration.Y2 = new(new PixelPoint(160, 130), 1);
    _calibration.LogX = false;
    _calibration.LogY = false;
    _activeCalibrationKey = "x1";
    // The default trace region sits slightly inside the plot frame, so the axis lines fall outside
    // it.
    _roi = new RectD(168, 134, 1064, 614);
    _targetR = 34;
    _targetG = 113;
    _targetB = 209;
    _datasets.Clear();
    AddDataset("蓝色响应曲线", DatasetColors[0]);
    _selectedPoint = null;
    _measurePoints.Clear();
    LoadBitmapFromBytes(_imagePngBytes, "Demo curve", true);
    UpdateCalibrationInputs();
    Log("演示图已载入");
    RefreshAll();
  }

  private void LoadBitmapFromBytes(byte[] bytes, string name, bool fitToView)
  {
    using var stream = new MemoryStream(bytes);
    var image = new BitmapImage();
    image.BeginInit();
    // OnLoad decodes the image immediately, which lets the stream be disposed when the method
    // returns.
    image.CacheOption = BitmapCacheOption.OnLoad;
    image.StreamSource = stream;
    image.EndInit();
    // Frozen so the bitmap can be shared, cropped by the magnifier and read off the UI thread.
    image.Freeze();

    _bitmap = image;
    _pixelWidth = image.PixelWidth;
    _pixelHeight = image.PixelHeight;
    _stride = _pixelWidth * 4;
    // Converting to Bgra32 fixes the byte layout that GetPixel indexes, with red at offset 2 and
    // alpha at offset 3.
    var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
    _pixels = new byte[_stride * _pixelHeight];
    converted.CopyPixels(_pixels, _stride, 0);
    // The raw bytes are kept as given, so a project saves the original encoded image.
    _imagePngBytes = bytes;
    _imageName = name;

    // Image, surface and overlay are all sized in pixel units, so overlay shapes can be placed
    // with image-pixel coordinates under the shared transform.
    ImageLayer.Source = image;
    ImageLayer.Width = _pixelWidth;
    ImageLayer.Height = _pixelHeight;
    SurfaceCanvas.Width = _pixelWidth;
    SurfaceCanvas.Height = _pixelHeight;
    OverlayCanvas.Width = _pixelWidth;
    OverlayCanvas.Height = _pixelHeight;

    if (fitToView)
      FitImageToView();
    RedrawOverlay();
    // Shows the magnifier at the image centre until the pointer moves.
    UpdateMagnifier(new PixelPoint(_pixelWidth / 2.0, _pixelHeight / 2.0));
  }

  private static byte[] CreateDemoImagePng()
  {
    var visual = new DrawingVisual();
    using (var dc = visual.RenderOpen())
    {
      // Plot area that LoadDemo's calibration points and trace region are built to match.
      var plot = new Rect(160, 130, 1080, 628);
      dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(255, 255, 255)), null, new Rect(0, 0, 1400, 900));
      dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(250, 251, 254)), null, plot);
      var grid = new Pen(new SolidColorBrush(Color.FromRgb(225, 231, 240)), 1);
      for (int i = 0; i <= 10; i++)
      {
        double x = plot.X + plot.Width / 10 * i;
        dc.DrawLine(grid, new Point(x, plot.Y), new Point(x, plot.Bottom));
        // Ten vertical grid lines labelled 0 to 100 along the bottom.
        DrawText(dc, (i * 10).ToString(CultureInfo.InvariantCulture), 22, "#6F675E", x, plot.Bottom + 22, TextAlignment.Center);
      }
      for (int i = 0; i <= 5; i++)
      {
        double y = plot.Y + plot.Height / 5 * i;
        dc.DrawLine(grid, new Point(plot.X, y), new Point(plot.Right, y));
        // Horizontal lines are labelled from 1.0 at the top down to 0.0 at the bottom, matching Y2
        // above Y1.
        DrawText(dc, (1 - i / 5.0).ToString("0.0", CultureInfo.InvariantCulture), 22, "#6F675E", plot.X - 24, y - 13, TextAlignment.Right);
      }
      var axis = new Pen(new SolidColorBrush(Color.FromRgb(23, 21, 18)), 4);
      dc.DrawLine(axis, new Point(plot.X, plot.Bottom), new Point(plot.Right + 18, plot.Bottom));
      dc.DrawLine(axis, new Point(plot.X, plot.Bottom), new Point(plot.X, plot.Y - 18));
      DrawText(dc, "Reaction time (s)", 26, "#171512", plot.X + plot.Width / 2, 835, TextAlignment.Center, FontWeights.Bold);
      // Translate and then rotate by -90 degrees so the Y-axis title reads bottom to top; the two
      // Pops undo both transforms.
      dc.PushTransform(new TranslateTransform(54, plot.Y + plot.Height / 2));
      dc.PushTransform(new RotateTransform(-90));
      DrawText(dc, "Normalized signal", 26, "#171512", 0, -16, TextAlignment.Center, FontWeights.Bold);
      dc.Pop(); dc.Pop();
      Point map(double x) => new(plot.X + x / 100 * plot.Width, plot.Y + plot.Height - plot.Height);
      Point mapY(double y) => new(plot.X, plot.Y + plot.Height - y * plot.Height);
      // Three sample curves in palette colours; the third is dashed, which gives the tracer broken
      // runs to follow.
      DrawCurve(dc, "#2271D1", x => map(x).X, y => mapY(y).Y, x => .13 + .72 * (1 - Math.Exp(-x / 24)) + .035 * Math.Sin(x / 5.2));
      DrawCurve(dc, "#E45545", x => map(x).X, y => mapY(y).Y, x => .86 - .48 * (1 - Math.Exp(-x / 36)) + .026 * Math.Cos(x / 6.3));
      DrawCurve(dc, "#00A878", x => map(x).X, y => mapY(y).Y, x => .30 + .22 * Math.Sin((x - 10) / 15) + .0029 * x, true);
      dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(220, 23, 21, 18)), null, new Rect(936, 176, 236, 118));
      DrawLegend(dc, 960, 207, "#2271D1", "Series A");
      DrawLegend(dc, 960, 244, "#E45545", "Series B");
      DrawLegend(dc, 960, 281, "#00A878", "Series C");
      // Thin frame drawn just inside the plot area.
      dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(90, 37, 99, 235)), 2), new Rect(plot.X + 8, plot.Y + 8, plot.Width - 16, plot.Height - 16));
    }
    // Rendering at 96 DPI makes one drawing unit equal one pixel, so the coordinates above are
    // image pixels.
    var bitmap = new RenderTargetBitmap(1400, 900, 96, 96, PixelFormats.Pbgra32);
    bitmap.Render(visual);
    var encoder = new PngBitmapEncoder();
    encoder.Frames.Add(BitmapFrame.Create(bitmap));
    using MemoryStream ms = new();
    encoder.Save(ms);
    return ms.ToArray();
  }

  private static void DrawCurve(DrawingContext dc, string color, Func<double, double> mapX, Func<double, double> mapY, Func<double, double> formula, bool dashed = false)
  {
    var geometry = new StreamGeometry();
    using (var context = geometry.Open())
    {
      // Samples X from 0 to 100 in steps of 0.25, which is 401 points; Y is clamped to 0.02
      // through 0.98 so the thick stroke stays inside the plot.
      for (double x = 0; x <= 100; x += 0.25)
      {
        var point = new Point(mapX(x), mapY(Math.Clamp(formula(x), 0.02, 0.98)));
        // The loop starts exactly at 0, so the first sample opens the figure and every later one
        // adds a line segment.
        if (x == 0) context.BeginFigure(point, false, false);
        else context.LineTo(point, true, false);
      }
    }
    geometry.Freeze();
    var pen = new Pen((SolidColorBrush)new BrushConverter().ConvertFromString(color), 7)
    {
      StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
    };
    if (dashed) pen.DashStyle = new DashStyle(new[] { 2.0, 2.0 }, 0);
    dc.DrawGeometry(null, pen, geometry);
  }

  private static void DrawLegend(DrawingContext dc, double x, double y, string color, string label)
  {
    dc.DrawLine(new Pen((SolidColorBrush)new BrushConverter().ConvertFromString(color), 6), new Point(x, y), new Point(x + 36, y));
    DrawText(dc, label, 20, "#FFFDF7", x + 50, y - 12, TextAlignment.Left, FontWeights.Bold);
  }

  private static void DrawText(DrawingContext dc, string text, double size, string color, double x, double y, TextAlignment alignment, FontWeight? weight = null)
  {
    // A pixelsPerDip of 1 matches the 96 DPI target bitmap.
    var formatted = new FormattedText(
      text,
      CultureInfo.CurrentUICulture,
      FlowDirection.LeftToRight,
      new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight ?? FontWeights.Normal, FontStretches.Normal),
      size,
      (SolidColorBrush)new BrushConverter().ConvertFromString(color),
      1)
    {
      TextAlignment = alignment
    };
    dc.DrawText(formatted, new Point(x, y));
  }

  private void FitImageToView(bool animate = false)
  {
    // Stops any running animation first, so it cannot overwrite the fitted view on its next frame.
    StopViewAnimation();
    if (_bitmap is null || SurfaceViewport.ActualWidth <= 0 || SurfaceViewport.ActualHeight <= 0) return;
    double padding = 20;
    // Scale that fits the image inside the viewport with 20 px of padding. For example, a 1000 by
    // 700 viewport and a 1400 by 900 image give min(960/1400, 660/900) ≈ 0.686, which centres the
    // image at about (20, 41).
    double fitScale = Math.Min((SurfaceViewport.ActualWidth - padding * 2) / _pixelWidth, (SurfaceViewport.ActualHeight - padding * 2) / _pixelHeight);
    fitScale = Math.Clamp(fitScale, MinZoom, MaxZoom);
    double x = (SurfaceViewport.ActualWidth - _pixelWidth * fitScale) / 2;
    double y = (SurfaceViewport.ActualHeight - _pixelHeight * fitScale) / 2;
    if (animate)
      AnimateViewTo(fitScale, x, y);
    else
    {
      _scale = fitScale;
      _offsetX = x;
      _offsetY = y;
      ApplyTransform();
    }
  }

  private void StopViewAnimation()
  {
    CompositionTarget.Rendering -= AnimateViewFrame;
    _viewAnimationTarget = null;
  }

  private void AnimateViewTo(double scale, double x, double y)
  {
    StopViewAnimation();
    // When system animations are off, the view jumps straight to the target.
    if (!SystemParameters.ClientAreaAnimation)
    {
      _scale = scale;
      _offsetX = x;
      _offsetY = y;
      ApplyTransform();
      return;
    }
    // Records the start state and time; AnimateViewFrame interpolates from these on each rendered
    // frame.
    _viewAnimationFrom = (_scale, _offsetX, _offsetY);
    _viewAnimationTarget = (scale, x, y);
    _viewAnimationStarted = Stopwatch.GetTimestamp();
    CompositionTarget.Rendering += AnimateViewFrame;
  }

  private void AnimateViewFrame(object sender, EventArgs e)
  {
    if (_viewAnimationTarget is not { } target) { StopViewAnimation(); return; }
    // Animation progress over 180 ms, clamped to the range 0 to 1.
    double progress = Math.Clamp(Stopwatch.GetElapsedTime(_viewAnimationStarted).TotalMilliseconds / 180, 0, 1);
    // Cubic ease-out; for example, halfway through the time the view has covered 1 − 0.5³ = 87.5%
    // of the distance.
    double eased = 1 - Math.Pow(1 - progress, 3);
    _scale = _viewAnimationFrom.Scale + (target.Scale - _viewAnimationFrom.Scale) * eased;
    _offsetX = _viewAnimationFrom.X + (target.X - _viewAnimationFrom.X) * eased;
    _offsetY = _viewAnimationFrom.Y + (target.Y - _viewAnimationFrom.Y) * eased;
    ApplyTransform();
    if (progress >= 1)
      StopViewAnimation();
  }

  private void ApplyTransform()
  {
    SurfaceScaleTransform.ScaleX = _scale;
    SurfaceScaleTransform.ScaleY = _scale;
    SurfaceTranslateTransform.X = _offsetX;
    SurfaceTranslateTransform.Y = _offsetY;
    ZoomText.Text = $"{Math.Round(_scale * 100)}%";
    // Overlay stroke widths depend on the scale through ScreenSize, so every view change redraws
    // them.
    RedrawOverlay();
  }

  /// <summary>
  /// Inverse of ImageToScreen; for example, at scale 2 and offset (20, 40), screen (120, 140) maps
  /// to image (50, 50).
  /// </summary>
  private PixelPoint ScreenToImage(Point screen) => new((screen.X - _offsetX) / _scale, (screen.Y - _offsetY) / _scale);
  private Point ImageToScreen(PixelPoint image) => new(_offsetX + image.X * _scale, _offsetY + image.Y * _scale);
  /// <summary>
  /// The bounds are inclusive, so a point on the right or bottom edge, where X equals the width,
  /// still counts as inside.
  /// </summary>
  private bool IsInsideImage(PixelPoint p) => p.X >= 0 && p.Y >= 0 && p.X <= _pixelWidth && p.Y <= _pixelHeight;
  private PixelPoint ClampImagePoint(PixelPoint p) => new(Math.Clamp(p.X, 0, _pixelWidth), Math.Clamp(p.Y, 0, _pixelHeight));

  private void SetMode(ToolMode mode)
  {
    // Tools that use inspector settings open the inspector.
    if (mode is ToolMode.Calibrate or ToolMode.Sample or ToolMode.Roi or ToolMode.Measure)
      ShowInspector(true);
    _mode = mode;
    ModeStatusText.Text = mode switch
    {
      ToolMode.Pan => "移动画布",
      ToolMode.Calibrate => "放置校准点",
      ToolMode.Manual => "手动取点",
      ToolMode.Sample => "曲线取色",
      ToolMode.Roi => "选择区域",
      ToolMode.Measure => "测量差值",
      _ => "移动画布"
    };

    var buttons = new Dictionary<ToolMode, Button>
    {
      [ToolMode.Pan] = ModePanButton,
      [ToolMode.Calibrate] = ModeCalibrateButton,
      [ToolMode.Manual] = ModeManualButton,
      [ToolMode.Sample] = ModeSampleButton,
      [ToolMode.Roi] = ModeRoiButton,
      [ToolMode.Measure] = ModeMeasureButton
    };
    foreach (var item in buttons)
    {
      item.Value.Background = (Brush)FindResource(item.Key == mode ? "RailSelectedBrush" : "RailBrush");
      item.Value.BorderBrush = item.Value.Background;
      item.Value.Foreground = (Brush)FindResource(item.Key == mode ? "RailSelectedInkBrush" : "RailTextBrush");
    }
    // Calibrate shows tab 0, sample and region show tab 1, and measure shows tab 3.
    if (mode == ToolMode.Calibrate) InspectorTabs.SelectedIndex = 0;
    if (mode is ToolMode.Sample or ToolMode.Roi) InspectorTabs.SelectedIndex = 1;
    if (mode == ToolMode.Measure) InspectorTabs.SelectedIndex = 3;

    CanvasHintText.Text = mode switch
    {
      ToolMode.Calibrate => $"点击图像放置 {_activeCalibrationKey.ToUpperInvariant()}",
      ToolMode.Manual => "点击添加点 · 拖动微调 · 方向键移动",
      ToolMode.Sample => "点击曲线取样颜色",
      ToolMode.Roi => "拖拽框选追踪区域",
      ToolMode.Measure => "点击两个点测量差值",
      _ => "滚轮缩放 · 拖拽平移"
    };
    SurfaceViewport.Cursor = mode == ToolMode.Pan ? Cursors.Hand : Cursors.Cross;
    StatusText.Text = ModeStatusText.Text;
    // Focus goes back to the viewport so that arrow keys and Delete reach SurfaceViewport_KeyDown.
    SurfaceViewport.Focus();
  }

  private void SetPanMode(object sender, RoutedEventArgs e) => SetMode(ToolMode.Pan);
  private void SetCalibrateMode(object sender, RoutedEventArgs e) => SetMode(ToolMode.Calibrate);
  private void SetManualMode(object sender, RoutedEventArgs e) => SetMode(ToolMode.Manual);
  private void SetSampleMode(object sender, RoutedEventArgs e) => SetMode(ToolMode.Sample);
  private void SetRoiMode(object sender, RoutedEventArgs e) => SetMode(ToolMode.Roi);
  private void SetMeasureMode(object sender, RoutedEventArgs e) => SetMode(ToolMode.Measure);

  private void SurfaceViewport_MouseDown(object sender, MouseButtonEventArgs e)
  {
    // A click freezes any running animation at its current frame before the click is converted to
    // image coordinates.
    StopViewAnimation();
    SurfaceViewport.Focus();
    if (_bitmap is null) return;
    Point screen = e.GetPosition(SurfaceViewport);
    PixelPoint image = ScreenToImage(screen);
    // The middle button pans in every tool, and panning starts even outside the image.
    if (_mode == ToolMode.Pan || e.ChangedButton == MouseButton.Middle)
    {
      _isDragging = true;
      _dragKind = DragKind.Pan;
      _lastPanScreen = screen;
      SurfaceViewport.CaptureMouse();
      return;
    }
    // Every other tool ignores clicks outside the image bounds.
    if (!IsInsideImage(image))
      return;
    if (_mode == ToolMode.Calibrate)
    {
      PlaceCalibrationPoint(image);
      return;
    }
    if (_mode == ToolMode.Sample)
    {
      SampleColor(image);
      return;
    }
    if (_mode == ToolMode.Roi)
    {
      // One checkpoint covers the whole drag, so a single undo removes the new region.
      Checkpoint("选择追踪区域");
      _isDragging = true;
      _dragKind = DragKind.Roi;
      _roiStart = ClampImagePoint(image);
      // Starts as a 1×1 region at the clamped press point; MouseMove grows it and MouseUp drops it
      // if it stays under 4 px.
      _roi = new(_roiStart.X, _roiStart.Y, 1, 1);
      SurfaceViewport.CaptureMouse();
      RefreshAll();
      return;
    }
    if (_mode == ToolMode.Manual)
    {
      // Looks for an existing point within 12 screen pixels; a hit starts a drag, and a miss adds
      // a new point.
      var near = FindPointNear(screen, 12);
      if (near is not null)
      {
        // The state is recorded before dragging, so undo returns the point to where it was before
        // the move.
        Checkpoint("移动数据点");
        _selectedPoint = near;
        _draggedPoint = near;
        _isDragging = true;
        _dragKind = DragKind.Point;
        SurfaceViewport.CaptureMouse();
        RefreshAll();
        return;
      }
      AddPointToActive(image, "manual");
      return;
    }
    if (_mode == ToolMode.Measure)
      AddMeasurePoint(image);
  }

  private void SurfaceViewport_MouseMove(object sender, MouseEventArgs e)
  {
    if (_bitmap is null) return;
    Point screen = e.GetPosition(SurfaceViewport);
    PixelPoint image = ScreenToImage(screen);
    // Pointer readout and magnifier update on every move, dragging or not.
    _pointerImage = image;
    UpdateCursorText(image);
    UpdateMagnifier(image);
    if (!_isDragging)
      return;
    switch (_dragKind)
    {
      case DragKind.Pan:
        // Panning adds the screen-space pointer delta to the offsets, so the image follows the
        // cursor one to one at any zoom.
        _offsetX += screen.X - _lastPanScreen.X;
        _offsetY += screen.Y - _lastPanScreen.Y;
        _lastPanScreen = screen;
        ApplyTransform();
        break;
      case DragKind.Roi:
        var clamped = ClampImagePoint(image);
        // Normalized so that dragging up or to the left still gives a positive width and height.
        _roi = NormalizeRect(_roiStart, clamped);
        RefreshAll();
        break;
      case DragKind.Point:
        if (_draggedPoint.HasValue && GetPoint(_draggedPoint.Value) is { } point)
        {
          // A dragged point is clamped to the image and its X and Y are recomputed on every move.
          var clampedPoint = ClampImagePoint(image);
          point.PixelX = clampedPoint.X;
          point.PixelY = clampedPoint.Y;
          AssignData(point);
          _selectedPoint = _draggedPoint.Value;
          RefreshAll();
        }
        break;
    }
  }

  private void SurfaceViewport_MouseUp(object sender, MouseButtonEventArgs e)
  {
    if (!_isDragging)
      return;
    if (_dragKind == DragKind.Roi && _roi is { } roi)
    {
      // A press without a real drag leaves a region under 4 px, which is discarded so tracing
      // falls back to the default region.
      if (roi.Width < 4 || roi.Height < 4)
        _roi = null;
      else
        Log($"区域 {roi.Width:0} x {roi.Height:0} px");
    }
    _isDragging = false;
    _dragKind = DragKind.None;
    _draggedPoint = null;
    SurfaceViewport.ReleaseMouseCapture();
    RefreshAll();
  }

  private void SurfaceViewport_MouseWheel(object sender, MouseWheelEventArgs e)
  {
    if (_bitmap is null)
      return;
    Point screen = e.GetPosition(SurfaceViewport);
    // Each wheel notch is capped at ±120 and turned into an exponential factor; one notch of 120
    // zooms by e^0.12 ≈ 1.13, and -120 by about 0.89.
    double multiplier = Math.Exp(Math.Clamp(e.Delta, -120, 120) * 0.001);
    AnimateZoomAt(screen, multiplier);
  }

  private void SurfaceViewport_KeyDown(object sender, KeyEventArgs e)
  {
    // Keys act only when a point is selected.
    if (_selectedPoint is not { } selected)
      return;
    if (e.Key == Key.Delete || e.Key == Key.Back)
    {
      DeleteSelectedPoint();
      e.Handled = true;
      return;
    }
    if (GetPoint(selected) is not { } point)
      return;
    // Shift moves the point 10 px per press instead of 1.
    int amount = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
    bool handled = true;
    // Each arrow press records its own checkpoint, so undo steps back one press at a time.
    if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down) Checkpoint("微调数据点");
    switch (e.Key)
    {
      case Key.Left: point.PixelX -= amount; break;
      case Key.Right: point.PixelX += amount; break;
      case Key.Up: point.PixelY -= amount; break;
      case Key.Down: point.PixelY += amount; break;
      default: handled = false; break;
    }
    if (!handled)
      return;
    // Keeps the nudged point within the image's 0 to width and 0 to height range.
    point.PixelX = Math.Clamp(point.PixelX, 0, _pixelWidth);
    point.PixelY = Math.Clamp(point.PixelY, 0, _pixelHeight);
    AssignData(point);
    RefreshAll();
    e.Handled = true;
  }

  private void SurfaceViewport_DragOver(object sender, DragEventArgs e)
  {
    // Shows the copy cursor only for file drops.
    e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    e.Handled = true;
  }

  private void SurfaceViewport_Drop(object sender, DragEventArgs e)
  {
    if (!e.Data.GetDataPresent(DataFormats.FileDrop))
      return;
    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
    if (files.Length == 0) return;
    // Only the first dropped file is used; a .json extension opens it as a project, and anything
    // else loads as an image.
    if (Path.GetExtension(files[0]).Equals(".json", StringComparison.OrdinalIgnoreCase))
      ImportProject(files[0]);
    else
      LoadImage(files[0]);
  }

  private void PlaceCalibrationPoint(PixelPoint image)
  {
    // Recorded before the pixel changes.
    Checkpoint("放置校准点");
    SetCalibrationPixel(_activeCalibrationKey, ClampImagePoint(image));
    int index = Array.IndexOf(CalibrationOrder, _activeCalibrationKey);
    // Advances to the next key; once Y2 is reached, the key stays on Y2.
    _activeCalibrationKey = CalibrationOrder[Math.Min(index + 1, CalibrationOrder.Length - 1)];
    // Moving one calibration point changes the transform, so X and Y are recomputed for every
    // point in every dataset.
    RecomputeAllData();
    RefreshAll();
    // Logs the key that will be placed next, not the one just placed.
    Log($"{_activeCalibrationKey.ToUpperInvariant()} 等待放置");
  }

  private void SampleColor(PixelPoint image)
  {
    Checkpoint("取样曲线颜色");
    PixelPoint p = ClampImagePoint(image);
    // Rounds to the nearest pixel; GetPixel clamps again, since a point on the right edge rounds
    // to one past the last column.
    var (red, green, blue) = GetPixel((int)Math.Round(p.X), (int)Math.Round(p.Y));
    _targetR = red;
    _targetG = green;
    _targetB = blue;
    RefreshAll();
    Log("取样色 " + TargetHex());
  }

  private void AddPointToActive(PixelPoint image, string source)
  {
    var ds = ActiveDataset();
    if (ds is null)
      return;
    PixelPoint p = ClampImagePoint(image);
    var point = new DataPointModel { Id = Guid.NewGuid().ToString("N"), PixelX = p.X, PixelY = p.Y, Source = source };
    // Data values come from the current calibration and are NaN if it is incomplete.
    AssignData(point);
    Checkpoint("添加数据点");
    ds.Points.Add(point);
    // Points are appended, so the new point's index is the last one in the list.
    _selectedPoint = new SelectedPointRef(ds.Id, ds.Points.Count - 1);
    RefreshAll();
  }

  private void AddMeasurePoint(PixelPoint image)
  {
    Checkpoint("测量差值");
    // A third click starts a new pair.
    if (_measurePoints.Count >= 2)
      _measurePoints.Clear();
    _measurePoints.Add(ClampImagePoint(image));
    RefreshAll();
  }

  private void AutoTraceButton_Click(object sender, RoutedEventArgs e) => RunAutoTrace();

  private async void RunAutoTrace()
  {
    // Needs a loaded image and an active dataset, and refuses to start a second trace.
    if (_traceBusy || _bitmap is null || ActiveDataset() is not { } dataset) return;
    // SetTraceBusy disables the editing controls and the canvas while the trace runs in the
    // background.
    _traceBusy = true; _traceCancellation = new CancellationTokenSource(); SetTraceBusy(true);
    // The Progress object is created on the UI thread, so reports from the worker update the
    // status text on that thread.
    _traceProgress = new Progress<int>(percent => StatusText.Text = $"自动追踪 {percent}% · Esc 取消");
    try
    {
      RectD roi = TraceRoi();
      // The path search, outlier removal and smoothing run on a pool thread; the token also
      // cancels the task before it starts.
      var result = await Task.Run(() =>
      {
        var raw = TraceContinuousPath(roi); _traceCancellation.Token.ThrowIfCancellationRequested();
        var cleaned = RemoveTraceOutliers(raw, roi);
        // Removed counts only the points dropped by outlier filtering, since smoothing keeps the
        // point count.
        return (Points: Smooth(cleaned, _smoothWindow, _sampleStep), Removed: raw.Count - cleaned.Count);
      }, _traceCancellation.Token);
      // An empty result leaves the dataset untouched and records no checkpoint.
      if (result.Points.Count == 0)
      {
        StatusText.Text = "没有匹配到曲线，原数据已保留；请重新取色或调大容差。";
        return;
      }
      // The checkpoint is taken only on success, just before the points are replaced, so undo
      // restores the points from before the trace.
      Checkpoint("自动追踪曲线");
      // Replaces the dataset's points entirely with new auto points, each mapped through the
      // current calibration.
      dataset.Points = result.Points.Select(p => { var d = new DataPointModel { Id = Guid.NewGuid().ToString("N"), PixelX = p.X, PixelY = p.Y, Source = "auto" }; AssignData(d); return d; }).ToList();
      _selectedPoint = new SelectedPointRef(dataset.Id, 0);
      Log($"自动追踪 {dataset.Points.Count} 个点，过滤 {result.Removed} 个跳点");
      StatusText.Text = $"追踪完成 · {dataset.Points.Count} 个点"; RefreshAll();
    }
    catch (OperationCanceledException) { StatusText.Text = "追踪已取消，原数据已保留"; }
    catch (Exception ex) { StatusText.Text = "追踪失败：" + ex.Message; }
    finally { _traceProgress = null; _traceCancellation.Dispose(); _traceCancellation = null; _traceBusy = false; SetTraceBusy(false); UpdateHistoryButtons(); }
  }
  private RectD TraceRoi()
  {
    // An explicit region is used after being clamped to the image.
    if (_roi is { } roi) return ConstrainRect(roi);
    var points = new[] { _calibration.X1.Pixel, _calibration.X2.Pixel, _calibration.Y1.Pixel, _calibration.Y2.Pixel }.Where(p => p.HasValue).Select(p => p!.Value).ToList();
    // With at least three calibration points placed, the trace area is their bounding box padded
    // by 16 px and clamped to the image; otherwise it is the whole image.
    if (points.Count >= 3)
    {
      double minX = Math.Clamp(points.Min(p => p.X) - 16, 0, _pixelWidth), maxX = Math.Clamp(points.Max(p => p.X) + 16, 0, _pixelWidth);
      double minY = Math.Clamp(points.Min(p => p.Y) - 16, 0, _pixelHeight), maxY = Math.Clamp(points.Max(p => p.Y) + 16, 0, _pixelHeight);
      return new RectD(minX, minY, maxX - minX, maxY - minY);
    }
    return new(0, 0, _pixelWidth, _pixelHeight);
  }

  private List<PixelPoint> TraceContinuousPath(RectD roi)
  {
    var raw = new List<PixelPoint>();
    // last and previous are the two most recent accepted points; missed counts the columns skipped
    // since the last acceptance.
    PixelPoint? last = null, previous = null; int missed = 0;
    int step = Math.Max(1, _sampleStep);
    // Walks columns left to right, _sampleStep pixels apart, from the left edge of the region
    // through its right edge.
    for (int x = (int)Math.Floor(roi.X); x <= roi.X + roi.Width; x += step)
    {
      _traceCancellation?.Token.ThrowIfCancellationRequested();
      // Progress is reported on every 24th sampled column as a percentage of the region's width.
      if ((x - (int)roi.X) / step % 24 == 0) _traceProgress?.Report((int)Math.Clamp((x - roi.X) / Math.Max(1, roi.Width) * 100, 0, 100));
      var candidates = FindCurveCandidatesInColumn(x, roi);
      if (candidates.Count == 0)
      {
        missed++; continue;
      }
      // A column with no acceptable candidate just increases the gap; tracing continues from the
      // last accepted point.
      var match = SelectTraceCandidate(candidates, x, last, previous, missed, roi);
      if (match is null)
      {
        missed++; continue;
      }
      // X is the sampled column and Y is the centre of the chosen colour run.
      var point = new PixelPoint(x, match.Value.Y); raw.Add(point);
      previous = last; last = point; missed = 0;
    }
    return raw;
  }

  private TraceCandidate? SelectTraceCandidate(
    List<TraceCandidate> candidates,
    int x,
    PixelPoint? last,
    PixelPoint? previous,
    int gap,
    RectD roi)
  {
    // With no earlier point, the longest run wins, capped at 18 px so very long runs do not
    // dominate, and ties go to the closest colour.
    if (last is null)
      return candidates.OrderByDescending(c => Math.Min(c.Length, 18))
        .ThenBy(c => c.ColorDistance)
        .FirstOrDefault();

    // dx grows across skipped columns, so the prediction extends over the gap.
    double dx = Math.Max(1, x - last.Value.X);
    double slope = 0;
    if (previous is { } prev)
    {
      // Slope from the last two accepted points, clamped to ±2.8 px per px so a single steep step
      // cannot throw the prediction far away.
      double prevDx = Math.Max(1, last.Value.X - prev.X);
      slope = (last.Value.Y - prev.Y) / prevDx;
      slope = Math.Clamp(slope, -2.8, 2.8);
    }
    double predictedY = last.Value.Y + slope * dx;
    // A second prediction extrapolates at most 24 px; near-flat or very wide gaps can then match
    // either the full or the short extrapolation.
    double nearPrediction = last.Value.Y + slope * Math.Min(dx, 24);
    double maxJump = MaxTraceJump(roi, dx, gap);
    // Candidates are tried from the lowest score against whichever prediction suits them better.
    foreach (var candidate in candidates.OrderBy(c => Math.Min(TraceCandidateScore(c, predictedY), TraceCandidateScore(c, nearPrediction))))
    {
      double deviation = Math.Min(Math.Abs(candidate.Y - predictedY), Math.Abs(candidate.Y - nearPrediction));
      if (deviation > maxJump) continue;
      // After a short gap of up to three steps, the best candidate inside the jump limit is
      // accepted at once; after a longer gap it must also be confirmed by HasTraceContinuation.
      if (dx <= Math.Max(1, _sampleStep) * 3 || HasTraceContinuation(x, candidate.Y, roi)) return candidate;
    }
    return null;
  }

  private bool HasTraceContinuation(int x, double y, RectD roi)
  {
    int step = Math.Max(1, _sampleStep);
    // Number of columns to inspect, counting x itself and capped at 12. For example, x = 500, a
    // region right edge of 1232 and step 3 give floor(732/3)+1 = 245, so 12.
    int remaining = Math.Min(12, (int)Math.Floor((Math.Min(_pixelWidth - 1, roi.X + roi.Width) - x) / step) + 1);
    int verified = 1, missed = 0;
    double current = y, previous = y;
    // previous starts equal to y one step back, so the first prediction is flat.
    int currentX = x, previousX = x - step;
    for (int i = 1; i < remaining; i++)
    {
      _traceCancellation?.Token.ThrowIfCancellationRequested();
      int nextX = x + i * step;
      // Follows the path with the same ±2.8 slope clamp used by SelectTraceCandidate.
      double slope = Math.Clamp((current - previous) / Math.Max(1, currentX - previousX), -2.8, 2.8);
      double predicted = current + slope * (nextX - currentX);
      var next = FindCurveCandidatesInColumn(nextX, roi).OrderBy(c => Math.Abs(c.Y - predicted)).Cast<TraceCandidate?>().FirstOrDefault();
      // The nearest run counts if it is within max(6, 2.8 × step) + 1.5 px of the prediction; the
      // path then advances to it.
      if (next is not null && Math.Abs(next.Value.Y - predicted) <= Math.Max(6, step * 2.8) + 1.5)
      {
        // A match resets the miss count; three consecutive misses end the walk early.
        previous = current; previousX = currentX; current = next.Value.Y; currentX = nextX; verified++; missed = 0;
      }
      else if (++missed > 2) break;
    }
    // Needs at least 65% of the inspected columns to match, and never fewer than min(3,
    // remaining). With 12 columns that is 8, the start included; with 2 columns near the right
    // edge it is 2.
    return verified >= Math.Max(Math.Min(3, remaining), (int)Math.Ceiling(remaining * 0.65));
  }

  private double MaxTraceJump(RectD roi, double dx, int gap)
  {
    int step = Math.Max(1, _sampleStep);
    // Allowed vertical jump: a base of max(6, 2.8 × step) that grows with the square root of the
    // gap in steps. For example, step 3 and dx 3 give 8.4 + 0.9 = 9.3 px, and dx 27 gives 8.4 + 3
    // × 0.9 = 11.1 px.
    return Math.Max(6, step * 2.8) + Math.Sqrt(Math.Max(1, dx / step)) * 0.9;
  }

  private static double TraceCandidateScore(TraceCandidate candidate, double predictedY)
  {
    var distance = Math.Abs(candidate.Y - predictedY);
    var colorPenalty = candidate.ColorDistance * 0.22;
    var lengthBonus = Math.Min(candidate.Length, 18) * 0.75;
    // Lower is better. For example, a run 5 px from the prediction with colour distance 10 and
    // length 6 scores 5 + 2.2 − 4.5 = 2.7.
    return distance + colorPenalty - lengthBonus;
  }

  private List<TraceCandidate> FindCurveCandidatesInColumn(int x, RectD roi)
  {
    // Clamps the column and the region's rows to the image, so columns just past the edge read the
    // last valid column.
    x = Math.Clamp(x, 0, _pixelWidth - 1);
    int y0 = Math.Clamp((int)Math.Floor(roi.Y), 0, _pixelHeight - 1), y1 = Math.Clamp((int)Math.Floor(roi.Y + roi.Height), 0, _pixelHeight - 1);
    var candidates = new List<TraceCandidate>();
    int start = -1, end = -1, misses = 0, hits = 0; double distanceSum = 0;
    for (int y = y0; y <= y1; y++)
    {
      var (r, g, b) = GetPixel(x, y); int dr = r - _targetR, dg = g - _targetG, db = b - _targetB;
      int distanceSq = dr * dr + dg * dg + db * db;
      // A pixel matches when it is at least slightly opaque and its Euclidean RGB distance is
      // within tolerance. For example, against target (34, 113, 209) with tolerance 44, pixel (60,
      // 120, 200) gives 676 + 49 + 81 = 806 ≤ 1936.
      bool matched = _pixels[y * _stride + x * 4 + 3] >= 20 && distanceSq <= _tolerance * _tolerance;
      if (matched)
      {
        if (start < 0) start = y;
        end = y; misses = 0; hits++; distanceSum += Math.Sqrt(distanceSq);
      }
      else if (start >= 0)
      {
        misses++;
        // Up to two non-matching pixels inside a run are bridged, such as a grid line crossing the
        // curve; the third miss closes the run at its last matched row.
        if (misses > 2) { AddTraceCandidate(candidates, start, end, hits, distanceSum); start = -1; end = -1; misses = 0; hits = 0; distanceSum = 0; }
      }
    }
    // A run still open at the bottom of the region is closed here.
    if (start >= 0) AddTraceCandidate(candidates, start, end, hits, distanceSum);
    return candidates;
  }

  private static void AddTraceCandidate(List<TraceCandidate> candidates, int startY, int endY, int hits, double distanceSum)
  {
    if (hits <= 0 || endY < startY) return;
    double centerY = (startY + endY) / 2.0;
    // Because hits cannot exceed the rows from start to end, length comes to the run's full span,
    // bridged gaps included; the colour distance is averaged over matched pixels only.
    int length = Math.Max(hits, endY - startY + 1);
    candidates.Add(new TraceCandidate(centerY, startY, endY, length, distanceSum / hits));
  }

  private List<PixelPoint> RemoveTraceOutliers(List<PixelPoint> raw, RectD roi)
  {
    // Fewer than four points are returned unfiltered.
    if (raw.Count < 4) return raw;
    var keep = Enumerable.Repeat(true, raw.Count).ToArray();
    // Spike threshold in px, at least 20; for the demo region's 614 px height it is about 33.8.
    double threshold = Math.Max(20, roi.Height * 0.055);
    for (int i = 1; i < raw.Count - 1; i++)
    {
      var a = raw[i - 1]; var b = raw[i]; var c = raw[i + 1];
      double span = Math.Max(1, c.X - a.X);
      double t = Math.Clamp((b.X - a.X) / span, 0, 1);
      double expected = a.Y + (c.Y - a.Y) * t;
      // A middle point is flagged only if it lies beyond the threshold from the line through its
      // neighbours and from each neighbour itself, which catches one-column spikes but not steps.
      // Neighbours are read from the raw list even when they are flagged.
      if (Math.Abs(b.Y - expected) > threshold && Math.Abs(b.Y - a.Y) > threshold && Math.Abs(b.Y - c.Y) > threshold)
        keep[i] = false;
    }
    var filtered = new List<PixelPoint>(); PixelPoint? last = null;
    for (int i = 0; i < raw.Count; i++)
    {
      if (!keep[i]) continue;
      var point = raw[i];
      if (last is { } previous)
      {
        double dx = Math.Max(1, point.X - previous.X);
        double maxJump = MaxTraceJump(roi, dx, 0) * 1.35;
        // The second pass compares each point with the last kept one and drops steep jumps between
        // closely spaced points, using 1.35 times MaxTraceJump; points separated by more than two
        // steps are kept regardless.
        if (dx <= Math.Max(1, _sampleStep) * 2 && Math.Abs(point.Y - previous.Y) > maxJump)
          continue;
      }
      filtered.Add(point);
      last = point;
    }
    return filtered;
  }

  private static List<PixelPoint> Smooth(List<PixelPoint> raw, int window, int step)
  {
    if (raw.Count < 3 || window <= 1)
      return raw;
    // Centred moving average of Y. For example, a window of 5 gives radius 2, averaging up to five
    // neighbours by index.
    int radius = window / 2;
    var smoothed = new List<PixelPoint>(raw.Count);
    for (int i = 0; i < raw.Count; i++)
    {
      int from = Math.Max(0, i - radius), to = Math.Min(raw.Count - 1, i + radius);
      double sum = 0; int count = 0;
      // Only neighbours within step × (radius + 1) px in X are averaged (9 px for step 3, radius
      // 2), so points across a gap do not pull each other. X stays unchanged.
      for (int j = from; j <= to; j++)
        if (Math.Abs(raw[j].X - raw[i].X) <= Math.Max(1, step) * (radius + 1))
        { sum += raw[j].Y; count++; }
      smoothed.Add(new PixelPoint(raw[i].X, sum / Math.Max(1, count)));
    }
    return smoothed;
  }

  private void RedrawOverlay()
  {
    // Guards calls made before XAML loading has assigned the canvas.
    if (OverlayCanvas is null) return;
    OverlayCanvas.Children.Clear();
    if (_bitmap is null)
      return;
    // The region shows while sampling or drawing a region, or whenever the open inspector shows
    // the tracing tab.
    if (_mode is ToolMode.Sample or ToolMode.Roi || (InspectorTabs.SelectedIndex == 1 && InspectorColumn.Width.Value > 0))
      DrawRoi();
    // Calibration markers appear only in calibrate mode.
    if (_mode == ToolMode.Calibrate)
      DrawCalibration();
    DrawDatasets();
    DrawMeasure();
  }

  private void DrawRoi()
  {
    if (_roi is not { } roi)
      return;
    // Stroke and dash lengths go through ScreenSize, so they keep the same on-screen width at any
    // zoom.
    var rectangle = new Rectangle
    {
      Width = roi.Width,
      Height = roi.Height,
      Fill = new SolidColorBrush(Color.FromArgb(34, 0, 168, 120)),
      Stroke = new SolidColorBrush(Color.FromRgb(0, 168, 120)),
      StrokeThickness = ScreenSize(2),
      StrokeDashArray = new DoubleCollection { ScreenSize(8), ScreenSize(6) }
    };
    Canvas.SetLeft(rectangle, roi.X);
    Canvas.SetTop(rectangle, roi.Y);
    OverlayCanvas.Children.Add(rectangle);
  }

  private void DrawCalibration()
  {
    if (_calibration.X1.Pixel is { } x1 && _calibration.X2.Pixel is { } x2)
      DrawLine(x1, x2, "#2563EB", 3);
    if (_calibration.Y1.Pixel is { } y1 && _calibration.Y2.Pixel is { } y2)
      DrawLine(y1, y2, "#E45545", 3);
    foreach (string key in CalibrationOrder)
    {
      var pixel = GetCalibrationPoint(key).Pixel;
      if (pixel is null)
        continue;
      // X keys use one colour and Y keys another, and the key waiting to be placed gets the active
      // marker style.
      string color = key.StartsWith('x') ? "#2563EB" : "#E45545";
      DrawMarker(pixel.Value, color, key.ToUpperInvariant(), _activeCalibrationKey == key);
    }
  }

  private void DrawDatasets()
  {
    foreach (var ds in _datasets.Where(d => d.Visible && d.Points.Count > 0))
    {
      bool activeDs = ds.Id == _activeDatasetId;
      var geometry = new StreamGeometry();
      using (var dc = geometry.Open())
      {
        DataPointModel previous = null;
        // Non-finite pixels are skipped for the line, so NaN points from resampling without a
        // transform leave it unbroken.
        foreach (var point in ds.Points.Where(p => double.IsFinite(p.PixelX) && double.IsFinite(p.PixelY)))
        {
          var p = new Point(point.PixelX, point.PixelY);
          // A new segment starts at the first point, at any scatter point on either side, and at a
          // jump of more than three sample steps between auto points, so traced gaps stay visible.
          if (previous is null || point.Source.StartsWith("auto-scatter") || previous.Source.StartsWith("auto-scatter") || (point.Source == "auto" && point.PixelX - previous.PixelX > _sampleStep * 3))
            dc.BeginFigure(p, false, false);
          else dc.LineTo(p, true, false);
          previous = point;
        }
      }
      geometry.Freeze();
      OverlayCanvas.Children.Add(new System.Windows.Shapes.Path { Data = geometry, Stroke = BrushFromHex(ds.Color), StrokeThickness = ScreenSize(activeDs ? 2.6 : 1.8), Opacity = activeDs ? 1 : 0.58 });
      for (int i = 0; i < ds.Points.Count; i++)
      {
        var point = ds.Points[i];
        // Markers skip only NaN pixels.
        if (double.IsNaN(point.PixelX) || double.IsNaN(point.PixelY)) continue;
        bool selected = _selectedPoint is { } r && r.DatasetId == ds.Id && r.Index == i;
        // Thins markers in manual mode to about one per 14 screen pixels; at scale 1 and step 3,
        // stride is ceil(14/3) = 5, so every fifth point is drawn.
        int stride = Math.Max(1, (int)Math.Ceiling(14 / Math.Max(1, _scale * _sampleStep)));
        // Selected, manual and scatter points always get markers; other auto points get them only
        // at the stride in manual mode.
        if (selected || point.Source == "manual" || point.Source.StartsWith("auto-scatter") || (_mode == ToolMode.Manual && i % stride == 0))
          DrawDataPoint(new PixelPoint(point.PixelX, point.PixelY), ds.Color, selected, activeDs);
      }
    }
  }

  private void DrawMeasure()
  {
    for (int i = 0; i < _measurePoints.Count; i++)
      DrawMarker(_measurePoints[i], "#D8951F", $"M{i + 1}", true);
    // The connecting line appears only once both measure points exist.
    if (_measurePoints.Count == 2)
      DrawLine(_measurePoints[0], _measurePoints[1], "#D8951F", 2);
  }

  private void DrawLine(PixelPoint a, PixelPoint b, string color, double thickness)
  {
    OverlayCanvas.Children.Add(new Line
    {
      X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
      Stroke = BrushFromHex(color),
      StrokeThickness = ScreenSize(thickness),
      StrokeStartLineCap = PenLineCap.Round,
      StrokeEndLineCap = PenLineCap.Round
    });
  }

  private void DrawMarker(PixelPoint p, string color, string label, bool active)
  {
    // The active marker is larger, with a white fill and a thicker ring.
    double r = ScreenSize(active ? 8 : 6);
    var ellipse = new Ellipse
    {
      Width = r * 2, Height = r * 2,
      Fill = active ? Brushes.White : BrushFromHex(color),
      Stroke = BrushFromHex(color),
      StrokeThickness = ScreenSize(active ? 4 : 2)
    };
    Canvas.SetLeft(ellipse, p.X - r);
    Canvas.SetTop(ellipse, p.Y - r);
    OverlayCanvas.Children.Add(ellipse);
    var border = new Border
    {
      Background = (Brush)FindResource("PanelBrush"),
      BorderBrush = BrushFromHex(color),
      BorderThickness = new Thickness(ScreenSize(1)),
      CornerRadius = new CornerRadius(ScreenSize(4)),
      Padding = new Thickness(ScreenSize(7), ScreenSize(2), ScreenSize(7), ScreenSize(3)),
      Child = new TextBlock { Text = label, Foreground = BrushFromHex(color), FontSize = ScreenSize(11), FontWeight = FontWeights.Bold }
    };
    // The label sits up and to the right of the marker, offset in screen pixels.
    Canvas.SetLeft(border, p.X + ScreenSize(10));
    Canvas.SetTop(border, p.Y - ScreenSize(22));
    OverlayCanvas.Children.Add(border);
  }

  private void DrawDataPoint(PixelPoint p, string color, bool selected, bool activeDataset)
  {
    // The selected point is drawn larger with an inverted fill and ring; points of inactive
    // datasets are dimmed.
    double r = ScreenSize(selected ? 6.5 : 4.2);
    var ellipse = new Ellipse
    {
      Width = r * 2, Height = r * 2,
      Fill = selected ? Brushes.White : BrushFromHex(color),
      Stroke = selected ? BrushFromHex(color) : Brushes.White,
      StrokeThickness = ScreenSize(selected ? 4 : 1.5),
      Opacity = activeDataset ? 1 : 0.7
    };
    Canvas.SetLeft(ellipse, p.X - r);
    Canvas.SetTop(ellipse, p.Y - r);
    OverlayCanvas.Children.Add(ellipse);
  }

  /// <summary>
  /// Converts a screen-pixel size to image units for the scaled overlay. At 50% zoom, ScreenSize(2)
  /// is 4 image px, which shows as 2 screen px; the floor on scale avoids dividing by zero.
  /// </summary>
  private double ScreenSize(double screenPixels) => screenPixels / Math.Max(_scale, 0.0001);

  private static SolidColorBrush BrushFromHex(string hex)
  {
    // A new brush is frozen so WPF can share it without tracking changes.
    var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
    brush.Freeze();
    return brush;
  }

  private void RefreshAll()
  {
    // Does nothing until the constructor has finished.
    if (!_uiReady)
      return;
    RefreshUi();
    RedrawOverlay();
  }

  /// <summary>
  /// Writes the current project state into the window's text, inspector and table. The dataset
  /// list is rebuilt under _syncing, so its selection change does not call RefreshAll again.
  /// </summary>
  private void RefreshUi()
  {
    var active = ActiveDataset();
    var point = _selectedPoint is { } selected ? GetPoint(selected) : null;
    ImageMetaText.Text = $"{_imageName} · {_pixelWidth} × {_pixelHeight} px";
    ActiveDatasetText.Text = active?.Name ?? "";
    ProjectStateText.Text = $"{_datasets.Count} 个数据集 · {_datasets.Sum(d => d.Points.Count)} 个数据点";
    // Shows the count of placed points until a usable transform exists.
    CalibrationStateText.Text = GetTransform() is null ? $"校准点 {CalibrationCount()}/4" : "校准完成";
    ColorSwatch.Background = BrushFromHex(TargetHex());
    ColorText.Text = TargetHex();
    ToleranceText.Text = _tolerance.ToString(CultureInfo.InvariantCulture);
    SampleStepText.Text = $"{_sampleStep} px";
    SmoothText.Text = _smoothWindow.ToString(CultureInfo.InvariantCulture);
    RoiText.Text = _roi is { } roi ? $"追踪区域 {roi.Width:0} x {roi.Height:0} px" : "追踪区域：整幅图像";
    // Shows a one-based position.
    SelectionStateText.Text = point is null ? "未选中数据点" : $"选中第 {_selectedPoint.Value.Index + 1} 个点";
    PointCountText.Text = $"{active?.Points.Count ?? 0} 个数据点";
    string xLabel = AxisLabel(_axisMeta.XName, _axisMeta.XUnit), yLabel = AxisLabel(_axisMeta.YName, _axisMeta.YUnit);
    PointXLabel.Text = xLabel; DataXColumn.Header = xLabel;
    PointYLabel.Text = yLabel; DataYColumn.Header = yLabel;
    // Edit boxes are filled from the selected point's stored values at the current table
    // precision.
    EditPointXBox.Text = point is null ? "" : FormatMaybe(point.X, Precision());
    EditPointYBox.Text = point is null ? "" : FormatMaybe(point.Y, Precision());
    PointEditHintText.Text = "选中数据点后输入校准坐标并应用。";
    PointEditHintText.Foreground = (Brush)FindResource("MutedBrush");
    UpdateCalibrationButtons();
    UpdateTransformHealth();
    UpdateMeasureText();
    _syncing = true;
    try { RefreshDatasetList(); }
    finally { _syncing = false; }
    RefreshTable();
  }

  /// <summary>
  /// The unit is added in parentheses only when it is present.
  /// </summary>
  private static string AxisLabel(string name, string unit) => string.IsNullOrWhiteSpace(unit) ? name : $"{name} ({unit})";

  /// <summary>
  /// While a trace runs, the controls that edit or replace the project are disabled and the wait
  /// cursor shows. Esc still reaches Window_PreviewKeyDown to cancel.
  /// </summary>
  private void SetTraceBusy(bool busy)
  {
    foreach (UIElement element in new UIElement[]
    {
      AutoTraceButton, LoadImageButton, DemoButton, OpenProjectButton, SaveProjectButton,
      ModePanButton, ModeCalibrateButton, ModeManualButton, ModeSampleButton, ModeRoiButton, ModeMeasureButton,
      AddDatasetButton, RenameDatasetButton, ToggleDatasetButton, ClearDatasetButton, DeleteDatasetButton,
      CalX1Button, CalX2Button, CalY1Button, CalY2Button, ClearRoiButton, FitButton, ResampleButton, ApplyPointButton,
      CopyCsvButton, SortPointsButton, DeletePointButton, SurfaceViewport
    })
      element.IsEnabled = !busy;
    // Overrides the cursor for the whole application, not just this window, and null restores
    // normal cursors.
    Mouse.OverrideCursor = busy ? Cursors.Wait : null;
    UpdateHistoryButtons();
  }

  private void UpdateCalibrationButtons()
  {
    var buttons = new Dictionary<string, Button>
    {
      ["x1"] = CalX1Button,
      ["x2"] = CalX2Button,
      ["y1"] = CalY1Button,
      ["y2"] = CalY2Button
    };
    foreach (var entry in buttons)
    {
      string key = entry.Key;
      Button button = entry.Value;
      // Highlights the button for the key that the next calibration click will place.
      button.Background = (Brush)FindResource(key == _activeCalibrationKey ? "BlueSoftBrush" : "PanelBrush");
      button.BorderBrush = (Brush)FindResource(key == _activeCalibrationKey ? "BlueBrush" : "LineBrush");
      button.Foreground = (Brush)FindResource(key == _activeCalibrationKey ? "BlueBrush" : "InkBrush");
    }
  }

  private void UpdateTransformHealth()
  {
    var transform = GetTransform();
    var fields = new[] { X1ValueBox, X2ValueBox, Y1ValueBox, Y2ValueBox };
    bool inputValid = true;
    for (int i = 0; i < fields.Length; i++)
    {
      // Checks the text boxes, not the stored values, since CalibrationValue_Changed keeps the old
      // value when text fails to parse.
      double value = ParseDouble(fields[i].Text, double.NaN);
      bool log = i < 2 ? _calibration.LogX : _calibration.LogY;
      // Values on a log axis must also be positive.
      bool invalid = !Finite(value) || (log && value <= 0);
      fields[i].BorderBrush = (Brush)FindResource(invalid ? "ErrorBrush" : "LineBrush");
      inputValid &= !invalid;
    }
    // Message priority: invalid input first, then success, then how many points are missing; with
    // all four placed but no transform, the axes are parallel or an axis has equal values.
    CalibrationMessageText.Text = !inputValid ? "请输入有效数字；对数轴的数值必须为正数。" :
      transform is not null ? "四点校准完成，可以开始采集数据。" :
      CalibrationCount() < 4 ? $"还需放置 {4 - CalibrationCount()} 个校准点。" : "坐标轴不能平行，且每条轴的两个值不能相同。";
    // Red for invalid input or for four placed points without a transform, green for success,
    // muted while points are still missing.
    CalibrationMessageText.Foreground = (Brush)FindResource(inputValid && (transform is not null || CalibrationCount() != 4) ? (transform is null ? "MutedBrush" : "SuccessBrush") : "ErrorBrush");
    if (transform is null)
    {
      MatrixStateText.Text = "待校准";
      AxisAngleText.Text = "-";
      return;
    }
    // Labels the transform weak when the basis determinant is small, which happens when the axes
    // are nearly parallel or span few pixels per unit.
    MatrixStateText.Text = Math.Abs(transform.Value.Det) > 1e-3 ? "稳定" : "偏弱";
    var x1 = _calibration.X1.Pixel.Value;
    var x2 = _calibration.X2.Pixel.Value;
    var y1 = _calibration.Y1.Pixel.Value;
    var y2 = _calibration.Y2.Pixel.Value;
    var ax = new PixelPoint(x2.X - x1.X, x2.Y - x1.Y);
    var ay = new PixelPoint(y2.X - y1.X, y2.Y - y1.Y);
    double dot = ax.X * ay.X + ax.Y * ay.Y;
    double denominator = Math.Sqrt(ax.X * ax.X + ax.Y * ax.Y) * Math.Sqrt(ay.X * ay.X + ay.Y * ay.Y);
    // Angle between the two axis vectors; the demo's (1080, 0) and (0, −628) have dot product 0,
    // which gives 90.0°.
    double angle = denominator == 0 ? 0 : Math.Acos(Math.Clamp(dot / denominator, -1, 1)) * 180.0 / Math.PI;
    AxisAngleText.Text = $"{angle:0.0}°";
  }

  private void UpdateMeasureText()
  {
    if (_measurePoints.Count != 2)
    {
      MeasureDxText.Text = "-";
      MeasureDyText.Text = "-";
      return;
    }
    var a = PixelToData(_measurePoints[0]);
    var b = PixelToData(_measurePoints[1]);
    if (a is null || b is null) { MeasureDxText.Text = MeasureDyText.Text = "-"; return; }
    // Differences are second point minus first in data units, so the order of clicks sets the
    // sign.
    MeasureDxText.Text = FormatNumber(b.Value.X - a.Value.X);
    MeasureDyText.Text = FormatNumber(b.Value.Y - a.Value.Y);
  }

  private void RefreshDatasetList()
  {
    string selectedId = _activeDatasetId;
    var items = _datasets.Select(d => new DatasetItemView
    {
      Id = d.Id,
      Name = d.Visible ? d.Name : $"{d.Name}（隐藏）",
      PointSummary = $"{d.Points.Count} 个数据点",
      ColorBrush = BrushFromHex(d.Color)
    }).ToList();
    DatasetListBox.ItemsSource = items;
    // The item views are rebuilt on every refresh, so the selection is restored by matching the
    // active id.
    DatasetListBox.SelectedItem = items.FirstOrDefault(v => v.Id == selectedId);
  }

  private void RefreshTable()
  {
    // Stops DataGrid_SelectionChanged from treating the programmatic reset of ItemsSource and
    // selection as a user choice.
    _updatingTable = true;
    try
    {
      int precision = Precision();
      var rows = new List<DataRowView>();
      // With the active-only box checked, only the active dataset's rows are listed.
      foreach (var ds in _datasets.Where(d => !ActiveOnlyBox.IsChecked.GetValueOrDefault() || d.Id == _activeDatasetId))
      {
        for (int i = 0; i < ds.Points.Count; i++)
        {
          var point = ds.Points[i];
          rows.Add(new DataRowView
          {
            DatasetId = ds.Id,
            PointIndex = i,
            Index = (i + 1).ToString(CultureInfo.InvariantCulture),
            DatasetName = ds.Name,
            X = FormatMaybe(point.X, precision),
            Y = FormatMaybe(point.Y, precision),
            PixelX = FormatMaybe(point.PixelX, 1),
            PixelY = FormatMaybe(point.PixelY, 1),
            Source = point.Source
          });
        }
      }
      TableSummaryText.Text = $"{rows.Count} 个点";
      DataGrid.ItemsSource = rows;
      // Selects the row whose dataset id and list index match the selected point.
      if (_selectedPoint is { } selected)
        DataGrid.SelectedItem = rows.FirstOrDefault(r => r.DatasetId == selected.DatasetId && r.PointIndex == selected.Index);
    }
    finally
    {
      _updatingTable = false;
    }
  }

  private void UpdateCursorText(PixelPoint image)
  {
    if (!IsInsideImage(image))
    {
      CursorText.Text = "x - · y -";
      return;
    }
    var data = PixelToData(image);
    // Without a usable transform, the raw pixel position is shown instead.
    CursorText.Text = data is { } d
      ? $"x {FormatNumber(d.X)} {_axisMeta.XUnit} · y {FormatNumber(d.Y)} {_axisMeta.YUnit}"
      : $"px {image.X:0} · py {image.Y:0}";
  }

  private void UpdateMagnifier(PixelPoint image)
  {
    if (_bitmap is null || !IsInsideImage(image))
      return;
    // Crops a 28 by 20 px window around the pointer, shifted to stay inside the image; smaller
    // images are cropped to their full width or height.
    int sourceX = Math.Clamp((int)Math.Round(image.X) - 14, 0, Math.Max(0, _pixelWidth - 28));
    int sourceY = Math.Clamp((int)Math.Round(image.Y) - 10, 0, Math.Max(0, _pixelHeight - 20));
    MagnifierImage.Source = new CroppedBitmap(_bitmap, new Int32Rect(sourceX, sourceY, Math.Min(28, _pixelWidth), Math.Min(20, _pixelHeight)));
  }

  private void UpdateCalibrationInputs()
  {
    // Writing the text boxes fires their change handlers, which _syncing turns into no-ops.
    _syncing = true;
    try
    {
      XAxisNameBox.Text = _axisMeta.XName; XAxisUnitBox.Text = _axisMeta.XUnit;
      YAxisNameBox.Text = _axisMeta.YName; YAxisUnitBox.Text = _axisMeta.YUnit;
      X1ValueBox.Text = _calibration.X1.Value.ToString(CultureInfo.InvariantCulture);
      X2ValueBox.Text = _calibration.X2.Value.ToString(CultureInfo.InvariantCulture);
      Y1ValueBox.Text = _calibration.Y1.Value.ToString(CultureInfo.InvariantCulture);
      Y2ValueBox.Text = _calibration.Y2.Value.ToString(CultureInfo.InvariantCulture);
      LogXBox.IsChecked = _calibration.LogX;
      LogYBox.IsChecked = _calibration.LogY;
    }
    finally
    {
      _syncing = false;
    }
  }

  private void Log(string message)
  {
    _log.Add($"{DateTime.Now:HH:mm:ss} {message}");
    // Only the newest 24 entries are kept, and the panel shows the last five, newest first.
    if (_log.Count > 24)
      _log.RemoveAt(0);
    if (ActivityLogText is not null)
      ActivityLogText.Text = string.Join(Environment.NewLine, _log.TakeLast(5).Reverse());
  }

  private TransformState? GetTransform()
  {
    if (_calibration.X1.Pixel is not { } x1 || _calibration.X2.Pixel is not { } x2 ||
        _calibration.Y1.Pixel is not { } y1 || _calibration.Y2.Pixel is not { } y2)
      return null;

    // Calibration values are moved into the axis scale, base-10 logarithms on log axes, where the
    // mapping to pixels is linear.
    double sx0 = ForwardScale(_calibration.X1.Value, _calibration.LogX);
    double sx1 = ForwardScale(_calibration.X2.Value, _calibration.LogX);
    double sy0 = ForwardScale(_calibration.Y1.Value, _calibration.LogY);
    double sy1 = ForwardScale(_calibration.Y2.Value, _calibration.LogY);
    // No transform exists while a log value is not positive or while the two values on an axis are
    // effectively equal.
    if (!Finite(sx0) || !Finite(sx1) || !Finite(sy0) || !Finite(sy1) || Math.Abs(sx1 - sx0) < 1e-12 || Math.Abs(sy1 - sy0) < 1e-12)
      return null;
    // The origin is where the X1–X2 line meets the Y1–Y2 line; parallel axes give no transform.
    var intersection = LineIntersection(x1, x2, y1, y2);
    if (intersection is null)
      return null;
    // Bx and By are the pixel displacement per one scaled unit along each axis. The demo gives Bx
    // = (10.8, 0) and By = (0, −628), with det = −6782.4.
    var bx = new PixelPoint((x2.X - x1.X) / (sx1 - sx0), (x2.Y - x1.Y) / (sx1 - sx0));
    var by = new PixelPoint((y2.X - y1.X) / (sy1 - sy0), (y2.Y - y1.Y) / (sy1 - sy0));
    double det = bx.X * by.Y - bx.Y * by.X;
    if (Math.Abs(det) < 1e-12)
      return null;
    // Where along each axis line the origin falls, 0 at the first point and 1 at the second; the
    // stored Sx0 and Sy0 are the scaled values at the origin.
    double xParam = ProjectParam(intersection.Value, x1, x2);
    double yParam = ProjectParam(intersection.Value, y1, y2);
    return new TransformState(intersection.Value, bx, by, det, sx0 + xParam * (sx1 - sx0), sy0 + yParam * (sy1 - sy0), _calibration.LogX, _calibration.LogY);
  }

  private DataPoint? PixelToData(PixelPoint p)
  {
    var t = GetTransform();
    if (t is null)
      return null;
    double dx = p.X - t.Value.Origin.X;
    double dy = p.Y - t.Value.Origin.Y;
    // Solves pixel − origin = u·Bx + v·By by Cramer's rule. With the demo transform, pixel (700,
    // 444) gives d = (540, −314), u = −339120/−6782.4 = 50 and v = −3391.2/−6782.4 = 0.5, which is
    // data (50, 0.5).
    double u = (dx * t.Value.By.Y - dy * t.Value.By.X) / t.Value.Det;
    double v = (t.Value.Bx.X * dy - t.Value.Bx.Y * dx) / t.Value.Det;
    double scaleX = t.Value.Sx0 + u;
    double scaleY = t.Value.Sy0 + v;
    double x = InverseScale(scaleX, t.Value.LogX);
    double y = InverseScale(scaleY, t.Value.LogY);
    if (!Finite(x) || !Finite(y))
      return null;
    return new DataPoint(x, y);
  }

  private PixelPoint? DataToPixel(DataPoint data)
  {
    var t = GetTransform();
    if (t is null)
      return null;
    double sx = ForwardScale(data.X, t.Value.LogX);
    double sy = ForwardScale(data.Y, t.Value.LogY);
    if (!Finite(sx) || !Finite(sy))
      return null;
    // Forward mapping that inverts PixelToData: the origin plus each basis vector times the scaled
    // value's distance from the origin value.
    PixelPoint pixel =
      new(t.Value.Origin.X + t.Value.Bx.X * (sx - t.Value.Sx0) + t.Value.By.X * (sy - t.Value.Sy0),
          t.Value.Origin.Y + t.Value.Bx.Y * (sx - t.Value.Sx0) + t.Value.By.Y * (sy - t.Value.Sy0));
    // For category X axes, marked by provenance or by the X axis name, an X that equals a category
    // index within 1e-8 is placed at that category's stored pxX, while Y keeps its computed pixel.
    if ((_provenance is { } prov) &&
        (_axisMeta.XName == "类别序号" ||
         (prov.ValueKind == JsonValueKind.Object && prov.TryGetProperty("automatic", out var automatic) &&
          automatic.ValueKind == JsonValueKind.Object && automatic.TryGetProperty("xKind", out var kind) &&
          kind.ValueKind == JsonValueKind.String && kind.GetString() == "category")) &&
        prov.ValueKind == JsonValueKind.Object && prov.TryGetProperty("categories", out var categories) &&
        categories.ValueKind == JsonValueKind.Array)
    {
      foreach (var category in categories.EnumerateArray())
        if (category.ValueKind == JsonValueKind.Object && category.TryGetProperty("index", out var index) &&
            index.TryGetDouble(out var number) && Math.Abs(number - data.X) < 1e-8 &&
            category.TryGetProperty("pxX", out var px) && px.TryGetDouble(out var x))
          return new(x, pixel.Y);
    }
    return pixel;
  }

  private void AssignData(DataPointModel point)
  {
    var data = PixelToData(new PixelPoint(point.PixelX, point.PixelY));
    // Without a transform, both values become NaN, which the fit, sort and CSV code treat as
    // missing.
    point.X = data?.X ?? double.NaN;
    point.Y = data?.Y ?? double.NaN;
    // The same category test as in DataToPixel; when it passes, the linear X is replaced by a
    // category index.
    if (_provenance is { } prov &&
        (_axisMeta.XName == "类别序号" ||
         (prov.ValueKind == JsonValueKind.Object && prov.TryGetProperty("automatic", out var automatic) &&
          automatic.ValueKind == JsonValueKind.Object && automatic.TryGetProperty("xKind", out var kind) &&
          kind.ValueKind == JsonValueKind.String && kind.GetString() == "category")) &&
        prov.ValueKind == JsonValueKind.Object && prov.TryGetProperty("categories", out var categories) &&
        categories.ValueKind == JsonValueKind.Array)
    {
      double best = double.PositiveInfinity;
      foreach (var category in categories.EnumerateArray())
        if (category.ValueKind == JsonValueKind.Object && category.TryGetProperty("pxX", out var xValue) &&
            xValue.TryGetDouble(out var cx) && category.TryGetProperty("index", out var indexValue) &&
            indexValue.TryGetDouble(out var index))
        {
          double width = category.TryGetProperty("width", out var widthValue) && widthValue.TryGetDouble(out var w) ? w : 0;
          double distance = Math.Abs(point.PixelX - cx);
          // A point takes the index of the nearest category centre, counted only within max(4,
          // width/2) px. For example, a 30 px wide category centred at 200 claims a point at 212,
          // since 12 is less than 15.
          if (distance < best && distance < Math.Max(4, width / 2)) { point.X = index; best = distance; }
        }
    }
  }

  private void RecomputeAllData()
  {
    // Run after any calibration change so that stored X and Y follow the pixels.
    foreach (var ds in _datasets)
      foreach (var point in ds.Points)
        AssignData(point);
  }

  private static double ForwardScale(double value, bool log)
  {
    if (!log)
      return value;
    // Non-positive values have no logarithm, so NaN here makes GetTransform and DataToPixel give
    // up.
    if (value <= 0)
      return double.NaN;
    return Math.Log10(value);
  }

  private static double InverseScale(double value, bool log)
  {
    if (!log)
      return value;
    return Math.Pow(10, value);
  }

  private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

  private static PixelPoint? LineIntersection(PixelPoint a, PixelPoint b, PixelPoint c, PixelPoint d)
  {
    double r = b.X - a.X;
    double s = b.Y - a.Y;
    double u = d.X - c.X;
    double v = d.Y - c.Y;
    double denominator = r * v - s * u;
    if (Math.Abs(denominator) < 1e-12)
      return null;
    // Parameter along a→b where the infinite lines through a–b and c–d cross, so the crossing may
    // lie outside both segments.
    double t = ((c.X - a.X) * v - (c.Y - a.Y) * u) / denominator;
    return new PixelPoint(a.X + t * r, a.Y + t * s);
  }

  private static double ProjectParam(PixelPoint point, PixelPoint a, PixelPoint b)
  {
    double rx = b.X - a.X;
    double ry = b.Y - a.Y;
    double denom = rx * rx + ry * ry;
    // Scalar projection onto a→b: 0 at a, 1 at b, and values beyond that range outside the
    // segment; a zero-length segment gives 0.
    return denom == 0 ? 0 : ((point.X - a.X) * rx + (point.Y - a.Y) * ry) / denom;
  }

  private FitResult RunFit(bool showMessage)
  {
    var ds = ActiveDataset();
    // Only points with finite X and Y are fitted, sorted by X.
    var points = ds?.Points.Where(p => Finite(p.X) && Finite(p.Y)).OrderBy(p => p.X).Select(p => new DataPoint(p.X, p.Y)).ToList() ?? new List<DataPoint>();
    if (points.Count < 2)
    {
      FitStateText.Text = "点数不足";
      FitOutputText.Text = "至少需要 2 个有效点";
      if (showMessage)
        MessageBox.Show(this, "至少需要 2 个已校准数据点。", "AstraTrace Pro", MessageBoxButton.OK, MessageBoxImage.Information);
      return null;
    }

    // The model comes from the selected item's Tag, and anything unrecognized fits a line.
    var fitType = (FitModelBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "linear";
    FitResult fit = fitType switch
    {
      "quadratic" => FitQuadratic(points),
      "power" => FitPower(points),
      _ => FitLinear(points)
    };
    if (fit is null)
    {
      FitStateText.Text = "失败";
      FitOutputText.Text = "当前数据不能拟合该模型";
      return null;
    }

    FitStateText.Text = $"R2 {fit.R2:0.0000}";
    FitOutputText.Text = fit.Summary;
    return fit;
  }

  private FitResult FitLinear(List<DataPoint> points)
  {
    int n = points.Count;
    double sx = points.Sum(p => p.X), sy = points.Sum(p => p.Y), sxx = points.Sum(p => p.X * p.X), sxy = points.Sum(p => p.X * p.Y);
    double denominator = n * sxx - sx * sx;
    if (Math.Abs(denominator) < 1e-12) return null;
    // Closed-form least squares. For example, (0, 1), (1, 3) and (2, 5) give denominator 3·5 − 9 =
    // 6, a = (39 − 27)/6 = 2 and b = (9 − 6)/3 = 1.
    double a = (n * sxy - sx * sy) / denominator, b = (sy - a * sx) / n;
    double r2 = R2(points, x => a * x + b);
    return new FitResult(x => a * x + b, r2, $"y = {FormatNumber(a)} x + {FormatNumber(b)}\nR2 = {r2:0.000000}\nN = {n}");
  }

  private FitResult FitQuadratic(List<DataPoint> points)
  {
    if (points.Count < 3) return null;
    int n = points.Count;
    double sx = points.Sum(p => p.X), sx2 = points.Sum(p => p.X * p.X), sx3 = points.Sum(p => Math.Pow(p.X, 3));
    double sx4 = points.Sum(p => Math.Pow(p.X, 4)), sy = points.Sum(p => p.Y), sxy = points.Sum(p => p.X * p.Y), sx2y = points.Sum(p => p.X * p.X * p.Y);
    // Normal equations for y = ax² + bx + c, solved for a, b and c.
    var solved = Solve3x3(new[] { new[] { sx4, sx3, sx2 }, new[] { sx3, sx2, sx }, new[] { sx2, sx, n } }, new[] { sx2y, sxy, sy });
    if (solved is null) return null;
    double a = solved[0], b = solved[1], c = solved[2];
    double r2 = R2(points, x => a * x * x + b * x + c);
    return new FitResult(x => a * x * x + b * x + c, r2, $"y = {FormatNumber(a)} x^2 + {FormatNumber(b)} x + {FormatNumber(c)}\nR2 = {r2:0.000000}\nN = {n}");
  }

  private FitResult FitPower(List<DataPoint> points)
  {
    var positive = points.Where(p => p.X > 0 && p.Y > 0).ToList();
    if (positive.Count < 2) return null;
    // Fits ln y = b·ln x + ln a, so only points with positive X and Y are used.
    var raw = positive.Select(p => new DataPoint(Math.Log(p.X), Math.Log(p.Y))).ToList();
    var linear = FitLinearRaw(raw);
    if (linear is null) return null;
    double a = Math.Exp(linear.Value.intercept), b = linear.Value.slope;
    // R2 is measured on the original Y values, not in log space.
    double r2 = R2(positive, x => x <= 0 ? double.NaN : a * Math.Pow(x, b));
    return new FitResult(x => x <= 0 ? double.NaN : a * Math.Pow(x, b), r2, $"y = {FormatNumber(a)} x^{FormatNumber(b)}\nR2 = {r2:0.000000}\nN = {positive.Count}");
  }

  private static (double slope, double intercept)? FitLinearRaw(List<DataPoint> points)
  {
    int n = points.Count;
    double sx = points.Sum(p => p.X), sy = points.Sum(p => p.Y), sxx = points.Sum(p => p.X * p.X), sxy = points.Sum(p => p.X * p.Y);
    double denominator = n * sxx - sx * sx;
    if (Math.Abs(denominator) < 1e-12) return null;
    double slope = (n * sxy - sx * sy) / denominator, intercept = (sy - slope * sx) / n;
    return (slope, intercept);
  }

  private static double[] Solve3x3(double[][] matrix, double[] vector)
  {
    var a = new double[3][];
    for (int i = 0; i < 3; i++) a[i] = new[] { matrix[i][0], matrix[i][1], matrix[i][2], vector[i] };
    for (int c = 0; c < 3; c++)
    {
      int pivot = c;
      // Partial pivoting picks the row with the largest absolute value in this column, and a
      // near-zero pivot means a singular system.
      for (int r = c + 1; r < 3; r++) if (Math.Abs(a[r][c]) > Math.Abs(a[pivot][c])) pivot = r;
      if (Math.Abs(a[pivot][c]) < 1e-12) return null;
      (a[c], a[pivot]) = (a[pivot], a[c]);
      double divisor = a[c][c];
      // The pivot row is normalized and its column is removed from the other two rows, so the last
      // column ends up holding the solution.
      for (int k = c; k < 4; k++) a[c][k] /= divisor;
      for (int r = 0; r < 3; r++)
      {
        if (r == c) continue;
        double factor = a[r][c];
        for (int k = c; k < 4; k++) a[r][k] -= factor * a[c][k];
      }
    }
    return new[] { a[0][3], a[1][3], a[2][3] };
  }

  private static double R2(List<DataPoint> points, Func<double, double> predict)
  {
    double mean = points.Average(p => p.Y), ssTot = 0, ssRes = 0;
    foreach (var p in points)
    {
      double y = predict(p.X);
      ssRes += Math.Pow(p.Y - y, 2);
      ssTot += Math.Pow(p.Y - mean, 2);
    }
    // When all Y values are equal, R2 is reported as 1.
    return ssTot == 0 ? 1 : 1 - ssRes / ssTot;
  }

  private void LoadImageButton_Click(object sender, RoutedEventArgs e)
  {
    var dialog = new OpenFileDialog { Title = "导入图像或 PDF", Multiselect = true, Filter = "图像与 PDF|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|所有文件|*.*" };
    if (dialog.ShowDialog(this) == true)
    {
      // Several files, or a PDF, go to the web workspace; a single other file loads here as an
      // image.
      if (dialog.FileNames.Length > 1 || Path.GetExtension(dialog.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
      {
        try { WebWorkspace.Open(dialog.FileNames, null); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "文章工作台", MessageBoxButton.OK, MessageBoxImage.Error); }
      }
      else LoadImage(dialog.FileName);
    }
  }

  private static void ValidateImageBytes(byte[] bytes)
  {
    using var stream = new MemoryStream(bytes);
    var image = new BitmapImage(); image.BeginInit(); image.CacheOption=BitmapCacheOption.OnLoad; image.StreamSource=stream; image.EndInit();
    // The bytes are decoded once only to reject empty images and images over 64 million pixels,
    // before any state is touched.
    if (image.PixelWidth<=0 || image.PixelHeight<=0 || (long)image.PixelWidth*image.PixelHeight>64_000_000)
      throw new InvalidDataException("图像超过 6400 万像素，请先缩小图像。");
  }

  private static void ValidateProject(ProjectDto dto)
  {
    if (dto.Calibration is null || dto.Datasets is null || dto.Datasets.Count > 100)
      throw new InvalidDataException("项目校准或数据集无效（最多 100 个数据集）。");
    foreach (var point in new[] { dto.Calibration.X1, dto.Calibration.X2, dto.Calibration.Y1, dto.Calibration.Y2 })
      if (point is null || !double.IsFinite(point.Value) || (point.Pixel is { } p && (!double.IsFinite(p.X) || !double.IsFinite(p.Y))))
        throw new InvalidDataException("项目校准点无效。");
    int total=0; var ids=new HashSet<string>();
    foreach (var dataset in dto.Datasets)
    {
      if (dataset is null || dataset.Points is null) throw new InvalidDataException("项目数据点列表无效。");
      total += dataset.Points.Count;
      if (total>1_000_000) throw new InvalidDataException("项目超过 100 万个点，请拆分项目。");
      // Blank or duplicate dataset ids get fresh ones; an active id that pointed at a duplicate
      // then falls back to the first dataset in ApplyProjectState.
      if (string.IsNullOrWhiteSpace(dataset.Id) || !ids.Add(dataset.Id)) { dataset.Id=Guid.NewGuid().ToString("N"); ids.Add(dataset.Id); }
      // Names are cut to 80 characters, the same limit as the rename box.
      dataset.Name = string.IsNullOrWhiteSpace(dataset.Name) ? "未命名数据集" : dataset.Name[..Math.Min(80,dataset.Name.Length)];
      // Colours that are not a six-digit hex code fall back to the first palette colour.
      if (!System.Text.RegularExpressions.Regex.IsMatch(dataset.Color ?? "", "^#[a-fA-F0-9]{6}$")) dataset.Color="#2271D1";
      foreach (var pt in dataset.Points) if (pt is null || !double.IsFinite(pt.PixelX) || !double.IsFinite(pt.PixelY)) throw new InvalidDataException("项目数据点像素坐标无效。");
    }
    // A project without measure points is accepted with an empty list.
    dto.MeasurePoints ??= new();
  }

  private void LoadImage(string path)
  {
    try
    {
      // The file size is checked before reading, and the decode check runs before ResetForImage,
      // so a failed load leaves the current project intact.
      if (new FileInfo(path).Length > 80L*1024*1024) throw new InvalidDataException("图像超过 80 MB，请先缩小图像。");
      byte[] bytes = File.ReadAllBytes(path);
      ValidateImageBytes(bytes);
      ResetForImage();
      LoadBitmapFromBytes(bytes, Path.GetFileName(path), true);
      UpdateCalibrationInputs();
      Log("载入图像 " + Path.GetFileName(path));
      RefreshAll();
    }
    catch (Exception ex)
    {
      MessageBox.Show(this, "图像载入失败：" + ex.Message, "AstraTrace Pro", MessageBoxButton.OK, MessageBoxImage.Error);
    }
  }

  private void DemoButton_Click(object sender, RoutedEventArgs e) => LoadDemo();
  private void FitViewButton_Click(object sender, RoutedEventArgs e) => FitImageToView(true);
  private void ZoomInButton_Click(object sender, RoutedEventArgs e) => ZoomAtCenter(1.22);
  private void ZoomOutButton_Click(object sender, RoutedEventArgs e) => ZoomAtCenter(0.82);

  private void ZoomAtCenter(double multiplier)
  {
    if (_bitmap is null)
      return;
    var screen = new Point(SurfaceViewport.ActualWidth / 2, SurfaceViewport.ActualHeight / 2);
    AnimateZoomAt(screen, multiplier);
  }

  private void AnimateZoomAt(Point screen, double multiplier)
  {
    // Chains from the pending target when an animation is running, so rapid wheel steps compound
    // instead of restarting from an intermediate frame.
    var current = _viewAnimationTarget ?? (_scale, _offsetX, _offsetY);
    // The image point under the cursor stays fixed on screen. Zooming 2× at screen (400, 300) with
    // offset (100, 100) and scale 1 keeps image point (300, 200) there, giving offset (−200,
    // −100).
    var point = new PixelPoint((screen.X - current.X) / current.Scale, (screen.Y - current.Y) / current.Scale);
    double nextScale = Math.Clamp(current.Scale * multiplier, MinZoom, MaxZoom);
    AnimateViewTo(nextScale, screen.X - point.X * nextScale, screen.Y - point.Y * nextScale);
  }

  private void ClearRoiButton_Click(object sender, RoutedEventArgs e)
  {
    Checkpoint("清除追踪区域");
    _roi = null;
    Log("追踪区域已清除");
    RefreshAll();
  }

  private void CalButton_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not Button button || button.Tag is not string key)
      return;
    // The button's Tag names the key that the next canvas click will place.
    _activeCalibrationKey = key;
    SetMode(ToolMode.Calibrate);
    RefreshAll();
  }

  private void CalibrationValue_Changed(object sender, RoutedEventArgs e)
  {
    if (!_uiReady || _syncing)
      return;
    Checkpoint("修改校准坐标");
    // Text that fails to parse keeps the previous value for that field.
    _calibration.X1.Value = ParseDouble(X1ValueBox.Text, _calibration.X1.Value);
    _calibration.X2.Value = ParseDouble(X2ValueBox.Text, _calibration.X2.Value);
    _calibration.Y1.Value = ParseDouble(Y1ValueBox.Text, _calibration.Y1.Value);
    _calibration.Y2.Value = ParseDouble(Y2ValueBox.Text, _calibration.Y2.Value);
    _calibration.LogX = LogXBox.IsChecked.GetValueOrDefault();
    _calibration.LogY = LogYBox.IsChecked.GetValueOrDefault();
    RecomputeAllData();
    RefreshAll();
  }

  private void TracingOption_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
  {
    if (!_uiReady || _syncing || ToleranceText is null || SampleStepText is null || SmoothText is null || ToleranceSlider is null || SampleStepSlider is null || SmoothSlider is null) return;
    Checkpoint("调整追踪参数");
    // Reads all three sliders whichever one moved, so the stored settings always match the
    // controls.
    _tolerance = (int)Math.Round(ToleranceSlider.Value);
    _sampleStep = (int)Math.Round(SampleStepSlider.Value);
    _smoothWindow = MakeOdd((int)Math.Round(SmoothSlider.Value));
    RefreshAll();
  }

  private static int MakeOdd(int value)
  {
    // Forces a positive odd window, which Smooth needs for a centred average: 0 becomes 1 and 4
    // becomes 5.
    value = Math.Max(1, value);
    return value % 2 == 0 ? value + 1 : value;
  }

  private void PrecisionBox_TextChanged(object sender, TextChangedEventArgs e)
  {
    if (_uiReady && !_syncing && DataGrid is not null) RefreshTable();
  }

  private void AddDatasetButton_Click(object sender, RoutedEventArgs e)
  {
    Checkpoint("新建数据集");
    int number = _datasets.Count + 1;
    // Uses the next number and the palette entry for that count, cycling after eight.
    AddDataset($"Dataset {number}", DatasetColors[(number - 1) % DatasetColors.Length]);
    Log($"新建 Dataset {number}");
    RefreshAll();
  }

  private void DatasetListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    // RefreshDatasetList sets SelectedItem under _syncing, so that selection is ignored here.
    if (!_uiReady || _syncing)
      return;
    if (DatasetListBox.SelectedItem is DatasetItemView view)
    {
      _activeDatasetId = view.Id;
      _selectedPoint = null;
      RefreshAll();
    }
  }

  private void ToggleDatasetButton_Click(object sender, RoutedEventArgs e)
  {
    Checkpoint("切换数据集显隐");
    var ds = ActiveDataset();
    if (ds is null)
      return;
    ds.Visible = !ds.Visible;
    RefreshAll();
  }

  private void ClearDatasetButton_Click(object sender, RoutedEventArgs e)
  {
    Checkpoint("清空数据集");
    var ds = ActiveDataset();
    if (ds is null)
      return;
    ds.Points.Clear();
    _selectedPoint = null;
    Log("清空 " + ds.Name);
    RefreshAll();
  }

  private void DeleteDatasetButton_Click(object sender, RoutedEventArgs e)
  {
    Checkpoint("删除数据集");
    var ds = ActiveDataset();
    if (ds is null)
      return;
    // The last remaining dataset is cleared instead of removed, which keeps one dataset in the
    // list at all times.
    if (_datasets.Count <= 1)
    {
      ds.Points.Clear();
    }
    else
    {
      _datasets.Remove(ds);
      _activeDatasetId = _datasets[0].Id;
    }
    _selectedPoint = null;
    RefreshAll();
  }

  private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (!_uiReady || _updatingTable || DataGrid.SelectedItem is not DataRowView row)
      return;
    _activeDatasetId = row.DatasetId;
    // Selecting a row also makes its dataset active.
    _selectedPoint = new SelectedPointRef(row.DatasetId, row.PointIndex);
    RefreshAll();
  }

  private void SortPointsButton_Click(object sender, RoutedEventArgs e)
  {
    Checkpoint("按 X 排序");
    var ds = ActiveDataset();
    if (ds is null)
      return;
    // Uncalibrated points, with NaN X, sort by pixel X instead.
    ds.Points = ds.Points.OrderBy(p => Finite(p.X) ? p.X : p.PixelX).ToList();
    // Sorting changes indices, so the selection moves to the first point.
    _selectedPoint = ds.Points.Count > 0 ? new SelectedPointRef(ds.Id, 0) : null;
    Log("已按 X 排序");
    RefreshAll();
  }

  private void DeletePointButton_Click(object sender, RoutedEventArgs e) => DeleteSelectedPoint();

  private void DeleteSelectedPoint()
  {
    if (_selectedPoint is not { } selected)
      return;
    var ds = DatasetById(selected.DatasetId);
    // Ignores a selection whose dataset is gone or whose index is out of range.
    if (ds is null || selected.Index < 0 || selected.Index >= ds.Points.Count)
      return;
    Checkpoint("删除数据点");
    ds.Points.RemoveAt(selected.Index);
    _selectedPoint = null;
    Log("删除选中点");
    RefreshAll();
  }

  private void FitButton_Click(object sender, RoutedEventArgs e) => RunFit(true);

  private void ResampleButton_Click(object sender, RoutedEventArgs e)
  {
    var fit = RunFit(true);
    var ds = ActiveDataset();
    if (fit is null || ds is null)
      return;
    // The sign of the step is ignored, and zero or unparseable input is rejected.
    double step = Math.Abs(ParseDouble(ResampleStepBox.Text, double.NaN));
    if (!Finite(step) || step == 0) { MessageBox.Show(this, "请输入有效 X 步长。", "AstraTrace Pro", MessageBoxButton.OK, MessageBoxImage.Information); return; }
    var sourcePoints = ds.Points.Where(p => Finite(p.X) && Finite(p.Y)).OrderBy(p => p.X).ToList();
    if (sourcePoints.Count < 2) return;
    double min = sourcePoints.Min(p => p.X), max = sourcePoints.Max(p => p.X);
    // Refuses ranges that would produce more than 50,000 samples; for example, X from 0 to 1 in
    // steps of 0.25 gives floor(4) + 1 = 5.
    if (Math.Floor((max - min) / step) + 1 > 50000) { MessageBox.Show(this, "预计生成超过 50,000 点，请增大重采样步长。", "AstraTrace Pro"); return; }
    Checkpoint("生成重采样数据集");
    // The colour index uses the count before the new dataset is added, and AddDataset makes the
    // new dataset active.
    var target = AddDataset($"{ds.Name} · 重采样", DatasetColors[_datasets.Count % DatasetColors.Length]);
    int count = 0;
    // The half-step margin keeps the final sample at max despite accumulated floating-point error;
    // the count also caps the loop at 50,000.
    for (double x = min; x <= max + step * 0.5 && count < 50000; x += step, count++)
    {
      double y = fit.Predict(x);
      if (!Finite(y)) continue;
      var pixel = DataToPixel(new DataPoint(x, y));
      target.Points.Add(new DataPointModel
      {
        Id = Guid.NewGuid().ToString("N"),
        PixelX = pixel?.X ?? double.NaN,
        PixelY = pixel?.Y ?? double.NaN,
        X = x,
        Y = y,
        Source = "fit"
      });
    }
    _activeDatasetId = target.Id;
    _selectedPoint = target.Points.Count > 0 ? new SelectedPointRef(target.Id, 0) : null;
    Log($"重采样 {target.Points.Count} 个点");
    RefreshAll();
  }

  private void ExportCsvButton_Click(object sender, RoutedEventArgs e)
  {
    string csv = BuildCsv();
    if (string.IsNullOrWhiteSpace(csv))
    {
      MessageBox.Show(this, "没有可导出的数据。", "AstraTrace Pro", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    var dialog = new SaveFileDialog
    {
      Title = "导出 CSV",
      FileName = SafeFileName(_imageName) + "-data.csv",
      Filter = "CSV 文件|*.csv"
    };
    if (dialog.ShowDialog(this) == true)
    {
      try
      {
        File.WriteAllText(dialog.FileName, "\uFEFF" + csv, new UTF8Encoding(false));
        Log("CSV 已导出");
      }
      catch (Exception ex) { MessageBox.Show(this, "CSV 导出失败：" + ex.Message, "导出 CSV", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
  }

  private void CopyCsvButton_Click(object sender, RoutedEventArgs e)
  {
    string csv = BuildCsv();
    if (string.IsNullOrWhiteSpace(csv))
    {
      MessageBox.Show(this, "没有可复制的数据。", "AstraTrace Pro", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    Clipboard.SetText(csv);
    Log("CSV 已复制");
  }

  private string BuildCsv()
  {
    int precision = Precision();
    // Provenance values come out as their JSON text, or as empty strings when provenance is
    // missing or not an object.
    string Metadata(string key) => _provenance is { ValueKind: JsonValueKind.Object } prov && prov.TryGetProperty(key, out var value) ? value.ToString() : "";
    string CropMetadata(string key)
    {
      if (_provenance is { ValueKind: JsonValueKind.Object } prov && prov.TryGetProperty("rect", out var rect) &&
          rect.ValueKind == JsonValueKind.Object && rect.TryGetProperty(key, out var value)) return value.ToString();
      return "";
    }
    var lines = new List<string>
    {
      "dataset,index,x,y,px,py,source,x_name,x_unit,y_name,y_unit,paper,page,figure,panel,crop_x,crop_y,crop_w,crop_h"
    };
    foreach (var ds in _datasets)
    {
      for (int i = 0; i < ds.Points.Count; i++)
      {
        var p = ds.Points[i];
        lines.Add(string.Join(",",
          CsvCell(ds.Name),
          i + 1,
          FormatMaybe(p.X, precision),
          FormatMaybe(p.Y, precision),
          FormatMaybe(p.PixelX, 3),
          FormatMaybe(p.PixelY, 3),
          CsvCell(p.Source),
          CsvCell(_axisMeta.XName),
          CsvCell(_axisMeta.XUnit),
          CsvCell(_axisMeta.YName),
          CsvCell(_axisMeta.YUnit),
          CsvCell(Metadata("paper")), CsvCell(Metadata("page")), CsvCell(Metadata("caption")),
          CsvCell(Metadata("panel")), CsvCell(CropMetadata("x")), CsvCell(CropMetadata("y")),
          CsvCell(CropMetadata("w")), CsvCell(CropMetadata("h"))
        ));
      }
    }
    // One row per point in every dataset, whatever the active-only setting; only a header line
    // means nothing to export, so the result is empty.
    return lines.Count <= 1 ? "" : string.Join(Environment.NewLine, lines);
  }

  private void SaveProjectButton_Click(object sender, RoutedEventArgs e)
  {
    if (_bitmap is null) return;
    var dialog = new SaveFileDialog
    {
      Title = "保存项目",
      FileName = SafeFileName(_imageName) + "-astratrace.json",
      Filter = "AstraTrace 项目|*.json"
    };
    if (dialog.ShowDialog(this) != true) return;
    string json = JsonSerializer.Serialize(CreateProjectDto(true), ProjectJsonOptions);
    // The UTF-8 size is checked before writing, so an oversized project writes nothing.
    if (Encoding.UTF8.GetByteCount(json) > 100L*1024*1024)
    {
      MessageBox.Show(this, "项目超过 100 MB，请在图件库分批保存。当前工作已保留。", "保存项目", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    try
    {
      File.WriteAllText(dialog.FileName, json, Encoding.UTF8);
      Log("项目已保存");
    }
    catch (Exception ex) { MessageBox.Show(this, "项目保存失败：" + ex.Message, "保存项目", MessageBoxButton.OK, MessageBoxImage.Error); }
  }

  private void OpenProjectButton_Click(object sender, RoutedEventArgs e)
  {
    var dialog = new OpenFileDialog { Title = "导入项目", Filter = "AstraTrace 项目|*.json|所有文件|*.*" };
    if (dialog.ShowDialog(this) == true)
      ImportProject(dialog.FileName);
  }

  private void ImportProject(string path)
  {
    try
    {
      // Every check (size, parse, base64 image, image size, project contents) runs before
      // ResetHistory, so a failure leaves the open project and its history unchanged.
      if (new FileInfo(path).Length > 100L*1024*1024) throw new InvalidDataException("项目超过 100 MB，请拆分项目。");
      string json = File.ReadAllText(path, Encoding.UTF8);
      var dto = ProjectFile.Read(json);
      if (dto is null || string.IsNullOrWhiteSpace(dto.ImagePngBase64))
        throw new InvalidDataException("项目文件格式无效。");
      byte[] bytes = Convert.FromBase64String(dto.ImagePngBase64);
      ValidateImageBytes(bytes);
      ValidateProject(dto);
      // History from the previous project is dropped before the new state is applied.
      ResetHistory();
      ApplyProjectState(dto);
      // Selection and measure points are cleared after applying, whatever the file contained.
      _selectedPoint = null;
      _measurePoints.Clear();
      LoadBitmapFromBytes(bytes, dto.ImageName, true);
      UpdateCalibrationInputs();
      _syncing = true;
      // Sliders are set under _syncing so no checkpoint is recorded; then RecomputeAllData
      // rebuilds X and Y from the loaded calibration.
      ToleranceSlider.Value = _tolerance; SampleStepSlider.Value = _sampleStep; SmoothSlider.Value = _smoothWindow;
      _syncing = false;
      RecomputeAllData();
      Log("导入项目 " + Path.GetFileName(path));
      RefreshAll();
    }
    catch (Exception ex)
    {
      MessageBox.Show(this, "项目导入失败：" + ex.Message, "AstraTrace Pro", MessageBoxButton.OK, MessageBoxImage.Error);
    }
  }

  private DatasetModel AddDataset(string name, string color)
  {
    // Each new dataset gets a GUID id without hyphens and becomes the active dataset.
    var ds = new DatasetModel { Id = Guid.NewGuid().ToString("N"), Name = name, Color = color, Visible = true };
    _datasets.Add(ds);
    _activeDatasetId = ds.Id;
    return ds;
  }

  /// <summary>
  /// Falls back to the first dataset when the active id matches none.
  /// </summary>
  private DatasetModel ActiveDataset() => DatasetById(_activeDatasetId) ?? _datasets.FirstOrDefault();

  private DatasetModel DatasetById(string id) => _datasets.FirstOrDefault(d => d.Id == id);

  private SelectedPointRef? FindPointNear(Point screen, double radius)
  {
    SelectedPointRef? best = null;
    double bestDistance = radius;
    // The active dataset is searched first, and only a strictly closer point replaces a match, so
    // the active dataset wins ties; hidden datasets are skipped.
    foreach (var ds in _datasets.OrderByDescending(d => d.Id == _activeDatasetId))
    {
      if (!ds.Visible) continue;
      for (int i = 0; i < ds.Points.Count; i++)
      {
        var p = ds.Points[i];
        // Distances are measured in screen pixels, so the grab radius stays the same at any zoom.
        var s = ImageToScreen(new PixelPoint(p.PixelX, p.PixelY));
        double distance = Math.Sqrt(Math.Pow(s.X - screen.X, 2) + Math.Pow(s.Y - screen.Y, 2));
        if (distance < bestDistance)
        {
          bestDistance = distance;
          best = new SelectedPointRef(ds.Id, i);
        }
      }
    }
    return best;
  }

  private DataPointModel GetPoint(SelectedPointRef selected)
  {
    var ds = DatasetById(selected.DatasetId);
    if (ds is null || selected.Index < 0 || selected.Index >= ds.Points.Count)
      return null;
    return ds.Points[selected.Index];
  }

  /// <summary>
  /// Any unknown key returns Y2.
  /// </summary>
  private CalibrationPoint GetCalibrationPoint(string key) => key switch
  {
    "x1" => _calibration.X1,
    "x2" => _calibration.X2,
    "y1" => _calibration.Y1,
    _ => _calibration.Y2
  };

  private void SetCalibrationPixel(string key, PixelPoint point)
  {
    switch (key)
    {
      case "x1": _calibration.X1.Pixel = point; break;
      case "x2": _calibration.X2.Pixel = point; break;
      case "y1": _calibration.Y1.Pixel = point; break;
      case "y2": _calibration.Y2.Pixel = point; break;
    }
  }

  private int CalibrationCount() => new[] { _calibration.X1.Pixel, _calibration.X2.Pixel, _calibration.Y1.Pixel, _calibration.Y2.Pixel }.Count(p => p is not null);

  private RectD NormalizeRect(PixelPoint a, PixelPoint b)
  {
    // Both corners are clamped to the image, so the region can span from 0 to the full width and
    // height.
    double x = Math.Clamp(Math.Min(a.X, b.X), 0, _pixelWidth);
    double y = Math.Clamp(Math.Min(a.Y, b.Y), 0, _pixelHeight);
    double right = Math.Clamp(Math.Max(a.X, b.X), 0, _pixelWidth);
    double bottom = Math.Clamp(Math.Max(a.Y, b.Y), 0, _pixelHeight);
    return new RectD(x, y, right - x, bottom - y);
  }

  private RectD ConstrainRect(RectD rect)
  {
    // Keeps the origin on a valid pixel and the size at least 1 px while fitting inside the image.
    double x = Math.Clamp(rect.X, 0, Math.Max(0, _pixelWidth - 1));
    double y = Math.Clamp(rect.Y, 0, Math.Max(0, _pixelHeight - 1));
    double width = Math.Clamp(rect.Width, 1, _pixelWidth - x);
    double height = Math.Clamp(rect.Height, 1, _pixelHeight - y);
    return new RectD(x, y, width, height);
  }

  private (byte Red, byte Green, byte Blue) GetPixel(int x, int y)
  {
    x = Math.Clamp(x, 0, _pixelWidth - 1);
    y = Math.Clamp(y, 0, _pixelHeight - 1);
    int index = y * _stride + x * 4;
    // Bgra32 stores blue first, so red is at offset 2 and green at offset 1.
    return (_pixels[index + 2], _pixels[index + 1], _pixels[index]);
  }

  private string TargetHex() => $"#{_targetR:X2}{_targetG:X2}{_targetB:X2}";
  /// <summary>
  /// Decimal places come from the precision box, 6 when it does not parse, clamped to 2 through 12.
  /// </summary>
  private int Precision() => (int)Math.Clamp(ParseDouble(PrecisionBox.Text, 6), 2, 12);
  private string FormatNumber(double value) => FormatNumber(value, Precision());

  private static string FormatNumber(double value, int precision)
  {
    if (!Finite(value))
      return "-";
    double abs = Math.Abs(value);
    // Very small or very large magnitudes switch to exponent notation; for example, 0.00001234 at
    // precision 6 gives 1.23400E-005, while zero stays in fixed notation.
    if (abs != 0 && (abs < 0.0001 || abs >= 1000000))
      return value.ToString($"E{Math.Max(0, precision - 1)}", CultureInfo.InvariantCulture);
    return Math.Round(value, precision).ToString(CultureInfo.InvariantCulture);
  }

  private static string FormatMaybe(double value, int precision) => Finite(value) ? FormatNumber(value, precision) : "";

  private static double ParseDouble(string text, double fallback)
  {
    // Invariant culture is tried first, so a dot always works as the decimal point; the current
    // culture is the fallback.
    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ||
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
      return value;
    return fallback;
  }

  private static string CsvCell(string value)
  {
    // Fields with commas, quotes or line breaks are quoted, with inner quotes doubled, in the
    // usual CSV style.
    if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r'))
      return value;
    return "\"" + value.Replace("\"", "\"\"") + "\"";
  }

  private static string SafeFileName(string value)
  {
    char[] invalid = Path.GetInvalidFileNameChars();
    string cleaned = new(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
    // Invalid characters become hyphens and any extension is removed, so "plot.png" becomes
    // "plot"; a blank result falls back to a fixed default name.
    return string.IsNullOrWhiteSpace(cleaned) ? "astratrace" : Path.GetFileNameWithoutExtension(cleaned);
  }
}
