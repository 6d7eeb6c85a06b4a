/*
 * Reorganises the inbox through IImapMailService in four stages: it groups mail by sender domain,
 * keeps the three largest groups, ensures a From-<domain> folder for each, and moves their
 * messages there. Each stage has its own status, progress and detail properties for the UI,
 * updated from Progress<T> callbacks and after each step. _currentStage records the stage in
 * progress so the catch blocks can mark it when the run is cancelled or fails. A fresh
 * CancellationTokenSource is used for each run. CancelCommand either cancels that run or closes
 * the dialog, depending on IsStarted and IsCompleted.
 */
using BrameLor.Wpf.Services.Mail;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.ViewModels.Mail;

public class OptimizeInboxViewModel : ViewModelBase
{
    private readonly IImapMailService _imapService;
    private readonly ILogger _logger;
    private bool _isStarted;
    private bool _isCompleted;
    private string _statusText = "Будет проведён анализ папки «Входящие».\nПо результатам будет предложено создать отдельные папки\nдля наиболее часто встречающихся доменов отправителей\nи переместить соответствующие письма в эти папки.";
    private string _stage1Status = "Ожидание";
    private string _stage1Detail = string.Empty;
    private string _stage2Status = "Ожидание";
    private string _stage2Detail = string.Empty;
    private string _stage3Status = "Ожидание";
    private string _stage3Detail = string.Empty;
    private string _stage4Status = "Ожидание";
    private string _stage4Detail = string.Empty;
    /// <summary>
    /// A new source is created for each run and is disposed and set to null in finally, so between
    /// runs it is null and the ?. in CancelOptimization does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// This is the last stage entered. The catch blocks read it so that only that stage gets the ✗
    /// mark, and stages already finished keep ✓.
    /// </summary>
    private int _currentStage;
    private double _stage1Progress;
    private double _stage2Progress;
    private double _stage3Progress;
    private double _stage4Progress;

    public bool IsStarted
    {
        get => _isStarted;
        set => SetProperty(ref _isStarted, value);
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        set => SetProperty(ref _isCompleted, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public string Stage1Status
    {
        get => _stage1Status;
        set => SetProperty(ref _stage1Status, value);
    }

    public double Stage1Progress
    {
        get => _stage1Progress;
        set => SetProperty(ref _stage1Progress, value);
    }

    public string Stage1Detail
    {
        get => _stage1Detail;
        set => SetProperty(ref _stage1Detail, value);
    }

    public string Stage2Status
    {
        get => _stage2Status;
        set => SetProperty(ref _stage2Status, value);
    }

    public double Stage2Progress
    {
        get => _stage2Progress;
        set => SetProperty(ref _stage2Progress, value);
    }

    public string Stage2Detail
    {
        get => _stage2Detail;
        set => SetProperty(ref _stage2Detail, value);
    }

    public string Stage3Status
    {
        get => _stage3Status;
        set => SetProperty(ref _stage3Status, value);
    }

    public double Stage3Progress
    {
        get => _stage3Progress;
        set => SetProperty(ref _stage3Progress, value);
    }

    public string Stage3Detail
    {
        get => _stage3Detail;
        set => SetProperty(ref _stage3Detail, value);
    }

    public string Stage4Status
    {
        get => _stage4Status;
        set => SetProperty(ref _stage4Status, value);
    }

    public double Stage4Progress
    {
        get => _stage4Progress;
        set => SetProperty(ref _stage4Progress, value);
    }

    public string Stage4Detail
    {
        get => _stage4Detail;
        set => SetProperty(ref _stage4Detail, value);
    }

    public ICommand StartCommand { get; }
    public ICommand CancelCommand { get; }

    public OptimizeInboxViewModel(IImapMailService imapService, ILogger<OptimizeInboxViewModel> logger)
    {
        _imapService = imapService;
        _logger = logger;

        StartCommand = new AsyncRelayCommand(StartOptimizationAsync);
        CancelCommand = new RelayCommand(_ => CancelOptimization());
    }

    private async Task StartOptimizationAsync()
    {
        IsStarted = true;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            // Этап 1: Сканирование по доменам
            _currentStage = 1;
            Stage1Status = "Выполняется...";
            StatusText = "Этап 1 из 4: Сканирование писем по доменам...";

            // Progress<T> runs this handler through the synchronization context captured where it
            // is built. A report of 250 of 1000 gives 25, and a zero total gives 0 instead of
            // dividing by zero.
            var progress1 = new Progress<(int current, int total)>(p =>
            {
                Stage1Progress = p.total > 0 ? (double)p.current / p.total * 100 : 0;
                Stage1Detail = $"{p.current:N0} из {p.total:N0}";
            });

            var domainGroups = await _imapService.GroupMailsByDomainAsync(progress1, token);

            Stage1Progress = 100;
            Stage1Status = "✓ Готово";
            Stage1Detail = $"Найдено {domainGroups.Count} доменов";

            // This check between stages stops the run before the next stage if Cancel was
            // requested while the service call returned without throwing.
            token.ThrowIfCancellationRequested();

            // Этап 2: Расчёт наиболее частых доменов
            _currentStage = 2;
            Stage2Status = "Выполняется...";
            StatusText = "Этап 2 из 4: Расчёт наиболее частых доменов...";

            // Берём топ-3 доменов по числу писем
            var topDomains = domainGroups
                .OrderByDescending(kv => kv.Value.Count)
                .Take(3)
                .ToList();

            Stage2Progress = 100;
            Stage2Status = "✓ Готово";
            // Domains are ranked by message count and the first three kept. For example, counts
            // a=500, b=300, c=200, d=50 give "a (500), b (300), c (200)". With fewer than three
            // domains all are kept, and ties keep domainGroups' order because the LINQ sort is
            // stable.
            Stage2Detail = string.Join(", ", topDomains.Select(d => $"{d.Key} ({d.Value.Count:N0})"));

            // No domains at all ends the run as completed here, with stages 3 and 4 left at their
            // waiting status; finally still disposes the token source.
            if (topDomains.Count == 0)
            {
                StatusText = "В папке Входящие нет писем для оптимизации.";
                IsCompleted = true;
                return;
            }

            token.ThrowIfCancellationRequested();

            // Этап 3: Создание папок
            _currentStage = 3;
            Stage3Status = "Выполняется...";
            StatusText = "Этап 3 из 4: Создание папок для частых доменов...";

            var createdFolders = new List<string>();
            for (int i = 0; i < topDomains.Count; i++)
            {
                token.ThrowIfCancellationRequested();

                var domain = topDomains[i].Key;
                // The folder name is the fixed prefix plus the domain key from the grouping, so
                // example.org becomes From-example.org.
                var folderName = "From-" + domain;

                await _imapService.CreateFolderIfNotExistsAsync(folderName, token);
                // Each folder is counted once its call completes without throwing.
                createdFolders.Add(folderName);

                // Progress is i+1 over the number of domains, so the second of three folders gives
                // 66.7.
                Stage3Progress = (double)(i + 1) / topDomains.Count * 100;
                Stage3Detail = $"{i + 1} из {topDomains.Count}: {folderName}";
            }

            Stage3Status = "✓ Готово";
            Stage3Detail = $"Папок: {createdFolders.Count}";

            token.ThrowIfCancellationRequested();

            // Этап 4: Перемещение писем
            _currentStage = 4;
            Stage4Status = "Выполняется...";
            StatusText = "Этап 4 из 4: Перемещение писем в папки...";

            int totalMoved = 0;
            // Stage 4 uses the messages of all chosen domains as one denominator, so progress runs
            // across domains. With 500+300+200=1000, a report of 100 during the second domain
            // reads 600 of 1000, or 60.
            int totalToMove = topDomains.Sum(d => d.Value.Count);

            for (int i = 0; i < topDomains.Count; i++)
            {
                token.ThrowIfCancellationRequested();

                var domain = topDomains[i].Key;
                var uids = topDomains[i].Value;
                var folderName = "From-" + domain;

                var progress = new Progress<(int current, int total)>(p =>
                {
                    // The closure captures totalMoved and reads it when the report is handled,
                    // adding the count from earlier domains to this domain's current figure.
                    var current = totalMoved + p.current;
                    Stage4Progress = totalToMove > 0 ? (double)current / totalToMove * 100 : 0;
                    Stage4Detail = $"{current:N0} из {totalToMove:N0}";
                });

                await _imapService.MoveMailsToFolderAsync(folderName, uids, progress, token);
                // The total is advanced by the domain's full uid count once the move call returns,
                // not by what the progress reports said.
                totalMoved += uids.Count;
            }

            Stage4Progress = 100;
            Stage4Status = "✓ Готово";
            Stage4Detail = $"Перемещено {totalMoved:N0} писем";

            StatusText = $"Оптимизация завершена!\n" +
                        $"Создано папок: {createdFolders.Count}\n" +
                        $"Перемещено писем: {totalMoved:N0}\n\n" +
                        string.Join("\n", topDomains.Select(d => $"• {d.Key}: {d.Value.Count:N0} писем"));
            IsCompleted = true;

            _logger.LogInformation("Оптимизация завершена: {Folders} папок, {Moved} писем",
                createdFolders.Count, totalMoved);
        }
        catch (OperationCanceledException)
        {
            // Cancellation at any point, including inside a service call, marks only the stage in
            // _currentStage. Setting IsCompleted makes the Cancel button close the dialog
            // afterwards.
            MarkStageCancelled(_currentStage);
            StatusText = "Оптимизация отменена пользователем.";
            IsCompleted = true;
            _logger.LogInformation("Оптимизация отменена пользователем на этапе {Stage}", _currentStage);
        }
        catch (Exception ex)
        {
            // Any other failure reuses the cancelled mark for the current stage, puts the
            // exception message in StatusText, and also ends the run as completed.
            MarkStageCancelled(_currentStage);
            _logger.LogError(ex, "Ошибка при оптимизации на этапе {Stage}", _currentStage);
            StatusText = $"Ошибка: {ex.Message}";
            IsCompleted = true;
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void MarkStageCancelled(int stage)
    {
        switch (stage)
        {
            case 1: Stage1Status = "✗ Отменено"; break;
            case 2: Stage2Status = "✗ Отменено"; break;
            case 3: Stage3Status = "✗ Отменено"; break;
            case 4: Stage4Status = "✗ Отменено"; break;
        }
    }

    /// <summary>
    /// One button does two jobs. While a run is in progress it requests cancellation; before start
    /// or after completion it executes DialogHost's close routed command with no parameter and no
    /// explicit target.
    /// </summary>
    private void CancelOptimization()
    {
        if (IsStarted && !IsCompleted)
        {
            _cts?.Cancel();
        }
        else
        {
            DialogHost.CloseDialogCommand.Execute(null, null);
        }
    }
}
