using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using PicSmaller.Services;
using PicSmaller.ViewModels;

namespace PicSmaller.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opaque ARGB values, with the alpha byte FF first. CreateResourceBrushes turns them into
    /// brushes in this order, so inserting or reordering entries shifts every brush after that
    /// point.
    /// </summary>
    private static readonly uint[] ResourceBrushColors =
    {
        0xFF007A60, 0xFF006B54, 0xFF00513F, 0xFFFFFFFF, 0xFF172033, 0xFF526071, 0xFF007A60,
        0xFF2563A6, 0xFFEFF6FF, 0xFFDBEAFE, 0xFFBFDBFE, 0xFF93C5FD, 0xFFFFF7E6, 0xFFF4C27A,
        0xFFA65300, 0xFF7A3E00, 0xFFF5F7FA, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFE5F5F0, 0xFFD2EEE5,
        0xFFBFE5D9, 0xFF006B54, 0xFFF59E0B, 0xFFE08300, 0xFFC66A00, 0xFF111827, 0xFFB85C00,
        0xFF7C2D12, 0xFFEEF1F4, 0xFFE5E9EE, 0xFFDCE2E8, 0xFF7A8594, 0xFFCDD5DF, 0xFFF3C33C,
        0xFFE3B529, 0xFFC9950C, 0xFF5F4100, 0xFF4A3200, 0xFF332300, 0xFFA97700, 0xFFF5F7FA,
        0xFFFFFFFF, 0xFFFFFFFF, 0xFFF0F3F7, 0xFFD8E0E9, 0xFFE7ECF2, 0xFF94A3B8, 0xFFF0F3F7,
        0xFF526071, 0xFFEFF6FF, 0xFF2563A6, 0xFFEAF7EA, 0xFF0E7A36, 0xFFFDECEC, 0xFFC42B1C,
        0xFFF4F6F8, 0xFF5B6673, 0xFFFFFFFF, 0xFF007A60, 0xFF007A60, 0xFFE5F5F0, 0xFFD2EEE5,
        0xFFF3F4F6, 0xFF9CA3AF, 0xFFE5E7EB, 0xFFEEF3F8, 0xFF475569, 0xFFE2E8F0, 0xFF526071,
        0xFFE7ECF2, 0xFFFFF7E6, 0xFFA65300, 0xFFFFEFD0, 0xFFFFE8B5, 0xFFEFF6FF, 0xFF2563A6,
        0xFFDBEAFE, 0xFFBFDBFE, 0xFFEAF7EA, 0xFF107C10, 0xFFD8F0D8, 0xFFBFE5BF, 0xFFEEF3F8,
        0xFF475569, 0xFFE2E8F0, 0xFFCBD5E1, 0xFFEEF2F6, 0xFFAAB4C0, 0xFF7D8997, 0xFF526071,
    };

    public MainWindow()
    {
        InitializeComponent();
        Title = "PicSmaller V" + AppVersionService.DisplayVersion;
        DataContext = new MainWindowViewModel(this);

        // This is null when the app is not running under a classic desktop lifetime, and then no
        // shutdown handler is attached.
        var desktop = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
        if (desktop is not null)
        {
            desktop.ShutdownRequested += (sender, e) =>
            {
                // The flag is cleared right after cancelling, so this path runs once per setting
                // and the next request falls to the branch below.
                if (MainWindow.CloseToTray)
                {
                    e.Cancel = true;
                    MainWindow.CloseToTray = false;
                    var workingOrigins = Services.BlacklistService.ListWorkingOrigins();
                    if (workingOrigins.Count > 0)
                    {
                        // The dialog task is not awaited, so the handler returns with the shutdown
                        // already cancelled.
                        _ = Views.BlockingTaskDialog.ShowWaitingForWorkingOriginsAsync(MainWindow.MainView, () =>
                        {
                            // The list is read again when the callback runs, so only origins still
                            // working at that point are unlocked and counted as failures.
                            var wo = Services.BlacklistService.ListWorkingOrigins();
                            foreach (var p in wo)
                            {
                                Services.BlacklistService.UnlockWorking(p);
                            }
                            foreach (var p in wo)
                            {
                                Services.BlacklistService.IncrementFailureCount(p);
                            }
                        });
                    }
                    else
                    {
                        desktop.Shutdown();
                    }
                }
                else if (MainWindow.MainView is MainWindowViewModel mainWindowViewModel)
                {
                    // Cancelling here does not skip the steps below, which run on every request
                    // that reaches this branch.
                    if (mainWindowViewModel.minToTray)
                    {
                        e.Cancel = true;
                    }
                    var memService = new MemoryManagementService();
                    memService.SleepMemoryMBSizeManagerStop();
                    var workingOrigins = Services.BlacklistService.ListWorkingOrigins();
                    if (workingOrigins.Count > 0)
                    {
                        _ = Views.BlockingTaskDialog.ShowWaitingForWorkingOriginsAsync(MainWindow.MainView, () =>
                        {
                            var wo = Services.BlacklistService.ListWorkingOrigins();
                            foreach (var p in wo)
                            {
                                Services.BlacklistService.UnlockWorking(p);
                            }
                            foreach (var p in wo)
                            {
                                Services.BlacklistService.IncrementFailureCount(p);
                            }
                        });
                    }
                }
            };
        }
    }

    /// <summary>
    /// Capacity is set to the palette length, one brush per colour.
    /// </summary>
    private static IReadOnlyList<ISolidColorBrush> CreateResourceBrushes()
    {
        var brushes = new List<ISolidColorBrush>(ResourceBrushColors.Length);
        foreach (var color in ResourceBrushColors)
        {
            brushes.Add(new SolidColorBrush { Color = Color.FromUInt32(color) });
        }
        return brushes;
    }
}
