using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using DralaNix.Win.Cloud;
using DralaNix.Win.Services;
using DralaNix.Win.ViewModels;
using Alnovia.SDK;

namespace DralaNix.Win.Pages;

public partial class StudioPage : UserControl
{
    private MainViewModel? _vm;
    private readonly ObservableCollection<PersonaItem> _personas = new();
    private FrameHub? _thumbHub;

    public StudioPage() => InitializeComponent();

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == DataContextProperty)
        {
            // Unhook the old view model before taking the new one, so a replaced DataContext no
            // longer triggers rebuilds.
            if (_vm != null) _vm.PropertyChanged -= OnMainPropertyChanged;
            _vm = change.NewValue as MainViewModel;
            if (_vm != null) _vm.PropertyChanged += OnMainPropertyChanged;
        }
    }

    private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Posted to the UI thread because PropertyChanged may be raised elsewhere, and the rebuild
        // touches the collection and ItemsSource.
        if (e.PropertyName == nameof(MainViewModel.Personas))
            Dispatcher.UIThread.Post(RebuildPersonaCards);
    }

    // 每个形象一张画像卡
    private void RebuildPersonaCards()
    {
        // Drop the previous frame subscription first, or each rebuild would add another handler
        // publishing into the card textures.
        _thumbHub?.Disconnect();
        _thumbHub = null;

        var hub = MainHub;
        int created = 0; // 只建一个
        _personas.Clear();
        if (_vm != null)
            foreach (var p in _vm.Personas)
            {
                // Only the first internal persona gets the live feed; later internal ones stay
                // static, and with no hub none does.
                if (p.IsInternal && created == 0 && hub != null)
                {
                    _thumbHub = hub;
                    _thumbHub.OnFrame(b => p.FrameSource.PublishBgra(b.Bgra, b.Width, b.Height));
                    created = 1;
                }
                _personas.Add(p);
            }

        // Resetting to null first makes the ItemsControl re-read the same collection instance.
        PersonaRow.ItemsSource = null;
        PersonaRow.ItemsSource = _personas; // 换源重绘 ItemsControl
    }

    private void OnCmd(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a left press runs a command; right and middle clicks are ignored.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (sender is not Avalonia.Controls.Control ctrl || ctrl.Tag is not string tag) return;

        switch (tag)
        {
            case "cmd:connect": _vm?.ConnectCommand.Execute(); break;
            case "cmd:disconnect": _vm?.DisconnectCommand.Execute(); break;
            case "cmd:capture": _vm?.CaptureCommand.Execute(); break;
            case "cmd:camera": _vm?.CaptureCommand.Execute(); break;
            case "cmd:show-stage": _vm?.ToggleStageCommand.Execute(); break;
            case "cmd:recommit": _vm?.ApplyProcCommand.Execute(); break;
            case "cmd:mirror": ToggleMirror(); break;
            case "cmd:upload":
                // Fire-and-forget, so the click handler does not wait for the upload to finish.
                _ = _vm?.UploadFileCommand.ExecuteAsync(null);
                break;
            case "cmd:perf-auto": App.Ctx.Perf.IsAuto = !App.Ctx.Perf.IsAuto; break;
            case "cmd:perf-smooth": App.Ctx.Perf.IsAuto = false; App.Ctx.Perf.Profile = PerfProfile.Smooth; break;
            case "cmd:perf-quality": App.Ctx.Perf.IsAuto = false; App.Ctx.Perf.Profile = PerfProfile.Quality; break;
            case "cmd:mic": ShowMicGuide(); break;
            default:
                // For a tag such as "create:male", the text after the 7-character prefix picks the
                // gender; any other text gives Auto.
                if (tag.StartsWith("create:", StringComparison.Ordinal))
                    _ = _vm?.CreatePersonaAsync(tag[7..] switch
                    {
                        "male" => AvatarGender.Male,
                        "female" => AvatarGender.Female,
                        _ => AvatarGender.Auto
                    });
                else if (tag.StartsWith("use:", StringComparison.Ordinal) && _vm != null)
                    _ = _vm.SelectPersonaAsync(tag[4..]);
                break;
        }
    }

    // 系统麦克风设置
    private static void ShowMicGuide()
    {
        Services.VirtualMicrophone.OpenSoundSettings();
    }

    // 画面镜像
    private void ToggleMirror()
    {
        if (_vm == null) return;
        _vm.Mirror = !_vm.Mirror;
    }
}
