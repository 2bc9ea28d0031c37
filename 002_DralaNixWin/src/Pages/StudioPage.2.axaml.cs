/*
 * Keeps a subscription to whichever MainViewModel is the DataContext, rebuilds the persona cards
 * on the UI thread whenever its Personas property changes, and turns left-clicks on tagged
 * controls into view-model calls. The fields _vm and _personas are shared by all handlers, and
 * every command is skipped while no view model is attached.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using DralaNix.Win.Cloud;
using DralaNix.Win.Perf;
using DralaNix.Win.Services;
using DralaNix.Win.ViewModels;
using Alnovia.SDK;

namespace DralaNix.Win.Pages;

public partial class StudioPage : UserControl
{
    private MainViewModel? _vm;
    private readonly ObservableCollection<PersonaItem> _personas = new();

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == DataContextProperty)
        {
            // Unsubscribe the previous view model first so it stops triggering rebuilds; a
            // DataContext that is not a MainViewModel leaves _vm null.
            if (_vm != null) _vm.PropertyChanged -= OnMainPropertyChanged;
            _vm = change.NewValue as MainViewModel;
            if (_vm != null) _vm.PropertyChanged += OnMainPropertyChanged;
        }
    }

    private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Posting queues the rebuild on the UI thread, where the collection and ItemsSource are
        // touched.
        if (e.PropertyName == nameof(MainViewModel.Personas))
            Dispatcher.UIThread.Post(RebuildPersonaCards);
    }

    // 每个形象一张画像卡
    private void RebuildPersonaCards()
    {
        // Copies the current list; with no view model the row ends up empty.
        _personas.Clear();
        if (_vm != null)
            foreach (var p in _vm.Personas)
            {
                _personas.Add(p);
            }

        PersonaRow.ItemsSource = null;
        PersonaRow.ItemsSource = _personas; // 换源重绘 ItemsControl
    }

    private void OnCmd(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Controls without a string Tag are ignored.
        if (sender is not Avalonia.Controls.Control ctrl || ctrl.Tag is not string tag) return;

        switch (tag)
        {
            case "cmd:connect": _vm?.Execute("cmd:connect"); break;
            // The returned task is discarded, so the click handler does not wait for it.
            case "cmd:disconnect": _ = _vm?.EndLiveAsync(); break;
            // Capture and camera both send the same "cmd:camera" command.
            case "cmd:capture": _vm?.Execute("cmd:camera"); break;
            case "cmd:camera": _vm?.Execute("cmd:camera"); break;
            case "cmd:mirror": ToggleMirror(); break;
            case "cmd:upload":
                _ = _vm?.UploadPersonaAsync();
                break;
            case "cmd:perf-auto": _vm?.SetPerfMode(PerfMode.Auto); break;
            case "cmd:perf-smooth": _vm?.SetPerfMode(PerfMode.Smooth); break;
            case "cmd:perf-quality": _vm?.SetPerfMode(PerfMode.Quality); break;
            case "cmd:mic": ShowMicGuide(); break;
            default:
                // For example, "use:abc" selects persona "abc"; other unknown tags do nothing.
                if (tag.StartsWith("use:", StringComparison.Ordinal) && _vm != null)
                    _vm.SelectPersona(tag[4..]);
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
