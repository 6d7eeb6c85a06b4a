/*
 * Keeps two real-time SignalR connections to the server, one to a notification hub and one to a
 * chat hub. Incoming hub messages become .NET events or calls on the VFS, task-update and
 * device-report services, each run through the UI dispatcher. StartAsync builds both connections,
 * registers their handlers and starts them, and the chat methods then require the chat connection
 * to be in the Connected state. While the notification hub is connected, a timer writes the
 * current UTC time to a local file once a minute. On connect and after each reconnect the previous
 * value is read back and used to fetch VFS changes missed while offline, which are replayed into
 * the VFS service. StopAsync and DisposeAsync stop the heartbeat, record a final timestamp and
 * shut each hub down with bounded waits.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Tasks.Common;
using BrameLor.Wpf.Services.VFS;
using BrameLor.Wpf.Services.Communication;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace BrameLor.Wpf.Services.SignalR
{
	/// <summary>
	/// Сервис для управления SignalR подключениями клиента к NotificationHub и ChatHub.
	/// Организует двустороннюю связь в реальном времени с сервером.
	/// </summary>
	public class SignalRService : IAsyncDisposable
	{
		private readonly ILogger<SignalRService> _logger;
		/// <summary>
		/// Read for ApiSettings:BaseUrl, which is the prefix of both hub URLs and of the VFS events
		/// endpoint used by the missed-event sync.
		/// </summary>
		private readonly IConfiguration _configuration;
		/// <summary>
		/// Supplies the bearer token for both hub connections and for the HTTP sync request; it is
		/// asked again each time a token is needed rather than once.
		/// </summary>
		private readonly ITokenService _tokenService;
		/// <summary>
		/// Receives every VFS change, both those pushed live by the notification hub and those
		/// replayed after a reconnect, plus cache invalidations and the full reset used when too
		/// many events were missed.
		/// </summary>
		private readonly IVFSService _vfsService;
		private readonly IUiDispatcher _uiDispatcher;
		/// <summary>
		/// Provides the instance id, hostname, machine id and version sent as notification hub
		/// headers; the instance id also decides whether this client answers a device info request.
		/// </summary>
		private readonly IClientIdentityService _clientIdentityService;
		private readonly IDeviceOnlineSystemInfoReporter _onlineSystemInfoReporter;
		/// <summary>
		/// Receives full task payloads from the OnTaskUpdated hub message; its exceptions are
		/// caught in that handler.
		/// </summary>
		private readonly ITaskUpdateNotifier _taskUpdateNotifier;
		/// <summary>
		/// Null until StartAsync builds it and again after StopAsync clears it;
		/// IsNotificationHubConnected and the handler registration both read it.
		/// </summary>
		private HubConnection? _notificationHubConnection;
		/// <summary>
		/// Same lifetime as the notification connection; every chat method checks that it is
		/// non-null and Connected before invoking the hub.
		/// </summary>
		private HubConnection? _chatHubConnection;
		/// <summary>
		/// Volatile because StopAsync and DisposeAsync may read it on different threads. It is true
		/// only while a StopAsync call holds the lock, since that call's finally block sets it back
		/// to false.
		/// </summary>
		private volatile bool _isStoppingOrStopped;

		/// <summary>
		/// Подключение к NotificationHub установлено.
		/// </summary>
		public bool IsNotificationHubConnected =>
			_notificationHubConnection?.State == HubConnectionState.Connected;

		/// <summary>
		/// Изменение состояния подключения к NotificationHub.
		/// </summary>
		public event Action<bool>? NotificationConnectionStateChanged;

		/// <summary>
		/// Chat events are raised from the chat hub handlers inside the UI dispatcher call, after
		/// the message has been logged.
		/// </summary>
		public event Action<MessageDto>? OnMessageReceived;
		public event Action<string, long, string, DateTime>? OnUserTyping;
		public event Action<string, List<Guid>>? OnMessagesRead;
		
		// События для уведомлений
		public event Action<Guid, string, string, string, Guid?, bool, DateTime>? OnNotificationReceived; // Id, Type, Message, EntityType, EntityId, IsRead, CreatedAt
		public event Action<Guid, string, string>? OnTaskAssignedExtended; // TaskId, TaskTitle, AssignerName
		public event Action<Guid, string, string, string>? OnTaskStatusChangedExtended; // TaskId, TaskTitle, OldStatus, NewStatus
		public event Action<Guid, string, string, string>? OnUserMentioned; // MessageId, ChatName, MentionedByUserName, MessagePreview
		public event Action<Guid, string, DateTime, double>? OnDeadlineApproaching; // TaskId, TaskTitle, Deadline, HoursRemaining
		public event Action<Guid, string, string>? OnProjectMemberAdded; // ProjectId, ProjectName, ProjectDescription
		public event Action<Guid>? OnProjectMemberRemoved; // ProjectId
		/// <summary>
		/// The file path is nullable; the handler logs "(null)" for it but forwards the original
		/// value to subscribers.
		/// </summary>
		public event Action<Guid, long, string, string, bool, string?>? OnFileLockChanged; // FileId, UserId, UserName, MachineName, IsLocked, FilePath
		public event Action<Guid, long, string, long, string>? OnFileLockForceAcquired; // FileId, PreviousUserId, PreviousUserName, NewUserId, NewUserName
		/// <summary>Изменение вложений задачи (<see cref="TaskFileChangedClientModel"/> для обновления карточки).</summary>
		public event Action<TaskFileChangedClientModel>? OnTaskFileChanged;
		/// <summary>
		/// Raised for every live VFS change before the VFS service is notified, even for change
		/// types the switch does not handle; replayed missed events do not raise it.
		/// </summary>
		public event Action<string, string, bool, string, Guid?>? OnVfsChange; // Path, ChangeType, IsDirectory, OldPath, FileId

		/// <summary>
		/// A count of one. StopAsync takes it with a zero timeout, so a second concurrent caller
		/// returns at once instead of waiting behind the first.
		/// </summary>
		private readonly SemaphoreSlim _stopLock = new(1, 1);

		public SignalRService(
			ILogger<SignalRService> logger,
			IConfiguration configuration,
			ITokenService tokenService,
			IVFSService vfsService,
			IUiDispatcher uiDispatcher,
			IClientIdentityService clientIdentityService,
			IDeviceOnlineSystemInfoReporter onlineSystemInfoReporter,
			ITaskUpdateNotifier taskUpdateNotifier)
		{
			_logger = logger;
			_configuration = configuration;
			_tokenService = tokenService;
			_vfsService = vfsService;
			_uiDispatcher = uiDispatcher;
			_clientIdentityService = clientIdentityService;
			_onlineSystemInfoReporter = onlineSystemInfoReporter;
			_taskUpdateNotifier = taskUpdateNotifier;
		}

		/// <summary>
		/// Инициализация и запуск подключений к SignalR хабам
		/// </summary>
		public async Task StartAsync()
		{
			// Проверяем, не инициализированы ли уже подключения
			if (_notificationHubConnection != null && _chatHubConnection != null)
			{
				// The call does nothing only when both connections exist; if either field is null,
				// both connections are built and started anew.
				_logger.LogDebug("ℹ️ SignalR подключения уже установлены");
				return;
			}

			// The hub paths are appended directly to this value, giving the notification hub at
			// "/hubs/notifications" and the chat hub at "/hubs/chat" under the same base.
			var baseUrl = _configuration["ApiSettings:BaseUrl"];

			// --- Инициализация NotificationHub ---
			var notificationHubUrl = $"{baseUrl}/hubs/notifications";
			_logger.LogInformation("🔌 Инициализация NotificationHub. URL: {HubUrl}", notificationHubUrl);

			_notificationHubConnection = new HubConnectionBuilder()
				.WithUrl(notificationHubUrl, options =>
				{
					// Because the provider is a delegate, the token service is asked each time the
					// client needs a token, including on automatic reconnects, so a refreshed
					// token is picked up.
					options.AccessTokenProvider = () => Task.FromResult(_tokenService.GetAccessToken());

					// Заголовки идентичности клиента.
					try
					{
						var cid = _clientIdentityService.GetClientInstanceId();
						options.Headers["X-Client-Instance-Id"] = cid.ToString();

						var hn = _clientIdentityService.GetHostname();
						// Hostname, machine id and version are added only when non-blank, so the
						// server may receive the instance id header alone.
						if (!string.IsNullOrWhiteSpace(hn))
						{
							options.Headers["X-Machine-Hostname"] = hn;
						}

						var mid = _clientIdentityService.TryGetMachineId();
						if (!string.IsNullOrWhiteSpace(mid))
						{
							options.Headers["X-Machine-Id"] = mid;
						}

						var version = _clientIdentityService.GetClientVersion();
						if (!string.IsNullOrWhiteSpace(version))
						{
							options.Headers["X-Client-Version"] = version;
						}
					}
					catch (Exception ex)
					{
						_logger.LogDebug(ex, "Не удалось добавить заголовки идентичности для NotificationHub (best-effort).");
					}
				})
				.WithAutomaticReconnect()
				.Build();

			// Handlers are registered before the connection starts, so messages the server sends
			// right after the handshake already have a handler.
			RegisterNotificationHubEventHandlers();

			try
			{
				// Automatic reconnect does not retry a failed first start. In that case the catch
				// below logs it, raises the state event with false, and still goes on to set up
				// the chat hub.
				await _notificationHubConnection.StartAsync();
				_logger.LogInformation("✅ NotificationHub подключение успешно установлено.");
				NotificationConnectionStateChanged?.Invoke(true);

				// VFS_SYNC: Читаем timestamp последнего живого соединения
				// и запускаем периодический heartbeat для отслеживания момента разрыва соединения.
				var lastAliveBeforeHeartbeat = ReadLastAliveTimestamp();
				// Starting the heartbeat writes the current time at once, so the previous
				// timestamp must be read first. In the other order the sync would see a gap of
				// almost zero and skip itself through its 2-second check.
				StartAliveTimestampHeartbeat();

				// VFS_SYNC: Запрашиваем пропущенные события VFS в фоне (best-effort, не блокируем StartAsync).
				_ = Task.Run(async () =>
				{
					// The sync runs on a pool thread and is not awaited, so StartAsync moves on to
					// the chat hub without waiting for the HTTP request; exceptions that escape
					// are logged here as warnings.
					try
					{
						await SyncMissedVfsEventsAsync(lastAliveBeforeHeartbeat);
					}
					catch (Exception syncEx)
					{
						_logger.LogWarning(syncEx, "VFS_SYNC: Ошибка первичной синхронизации VFS-событий при подключении (best-effort).");
					}
				});
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "❌ Ошибка при запуске NotificationHub подключения.");
				NotificationConnectionStateChanged?.Invoke(false);
			}

			// --- Инициализация ChatHub ---
			var chatHubUrl = $"{baseUrl}/hubs/chat";
			_logger.LogInformation("🔌 Инициализация ChatHub. URL: {HubUrl}", chatHubUrl);

			// Built only after the notification hub has started or failed, so a slow notification
			// start delays the chat connection as well.
			_chatHubConnection = new HubConnectionBuilder()
				.WithUrl(chatHubUrl, options =>
				{
					options.AccessTokenProvider = () => Task.FromResult(_tokenService.GetAccessToken());
					// ChatHub подключается без заголовков идентичности клиента.
				})
				.WithAutomaticReconnect()
				.Build();

			RegisterChatHubEventHandlers();

			try
			{
				// A failure is logged and swallowed, so StartAsync returns normally; callers see
				// the result only through the Connected check in the chat methods.
				await _chatHubConnection.StartAsync();
				_logger.LogInformation("✅ ChatHub подключение успешно установлено.");
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "❌ Ошибка при запуске ChatHub подключения.");
			}
		}

		/// <summary>
		/// Регистрация обработчиков событий для NotificationHub
		/// </summary>
		private void RegisterNotificationHubEventHandlers()
		{
			// Guards against registering before the connection object has been built.
			if (_notificationHubConnection == null) return;

			// Запрос online system info для конкретного экземпляра клиента
			_notificationHubConnection.On<Guid, Guid>("RequestDeviceOnlineSystemInfo",
				(requestId, targetClientInstanceId) =>
				{
					try
					{
						// The request names a target instance id; every other client instance
						// returns here, so only the client with a matching id sends a report.
						if (_clientIdentityService.GetClientInstanceId() != targetClientInstanceId)
						{
							return;
						}

						_logger.LogDebug("Получен запрос online system info. RequestId={RequestId}, TargetInstanceId={TargetInstanceId}",
							requestId, targetClientInstanceId);

						// The report runs on a pool thread so the hub callback returns at once;
						// report errors are logged at debug level and otherwise dropped.
						_ = Task.Run(async () =>
						{
							try
							{
								await _onlineSystemInfoReporter.TryReportAsync(requestId, CancellationToken.None);
							}
							catch (Exception reportEx)
							{
								_logger.LogDebug(reportEx, "Ошибка при отправке online system info report (best-effort).");
							}
						});
					}
					catch (Exception ex)
					{
						_logger.LogDebug(ex, "Ошибка обработки RequestDeviceOnlineSystemInfo (best-effort).");
					}
				});
			
			// VFS Snapshot: Получение уведомления об изменениях
			_notificationHubConnection.On<string, string, bool, string, Guid?>("ReceiveVFSChange",
				(path, changeType, isDirectory, oldPath, fileId) =>
				{
					// SignalR обработчик -> маршалинг в UI поток перед вызовом VFS
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("🔔 Получено VFS-уведомление: {ChangeType} {Path}, isDirectory={IsDirectory}, FileId={FileId}", 
							changeType, path, isDirectory, fileId);
						
						// Вызываем событие для глобального уведомления
						OnVfsChange?.Invoke(path, changeType, isDirectory, oldPath, fileId);
						
						// Each handled case first notifies the VFS service about the item itself
						// and then marks its containing folder as a modified directory so folder
						// listings refresh.
						switch (changeType)
						{
							case "Created":
								_vfsService.NotifyFileCreated(path, isDirectory, fileId);
								// Worked example: "Docs/Specs/a.txt" becomes "Docs\Specs\a.txt",
								// GetDirectoryName returns "Docs\Specs", and that is turned back
								// into "Docs/Specs" for the VFS call. For a root-level "a.txt" the
								// result is empty and no folder is invalidated.
								var parentFolderCreated = Path.GetDirectoryName(path.Replace('/', '\\'));
								if (!string.IsNullOrEmpty(parentFolderCreated))
								{
									_logger.LogDebug("⚡ Автоматическая инвалидация родительской папки: {ParentPath}", parentFolderCreated);
									_vfsService.NotifyFileModified(parentFolderCreated.Replace('\\', '/'), true);
								}
								break;
								
							case "Deleted":
								// Deletions refresh the parent folder in the same way as
								// creations, so the removed entry leaves the cached listing.
								_vfsService.NotifyFileDeleted(path, isDirectory, fileId);
								var parentFolderDeleted = Path.GetDirectoryName(path.Replace('/', '\\'));
								if (!string.IsNullOrEmpty(parentFolderDeleted))
								{
									_logger.LogDebug("⚡ Автоматическая инвалидация родительской папки: {ParentPath}", parentFolderDeleted);
									_vfsService.NotifyFileModified(parentFolderDeleted.Replace('\\', '/'), true);
								}
								break;
								
							case "Renamed":
								// Without an old path the rename is dropped here; only the
								// OnVfsChange event raised above reflects it.
								if (!string.IsNullOrEmpty(oldPath))
								{
									_vfsService.NotifyFileRenamed(oldPath, path, isDirectory, fileId);
									var oldParentFolder = Path.GetDirectoryName(oldPath.Replace('/', '\\'));
									var newParentFolder = Path.GetDirectoryName(path.Replace('/', '\\'));
									if (!string.IsNullOrEmpty(oldParentFolder))
									{
										_logger.LogDebug("⚡ Автоматическая инвалидация старой родительской папки: {ParentPath}", oldParentFolder);
										_vfsService.NotifyFileModified(oldParentFolder.Replace('\\', '/'), true);
									}
									// A rename inside one folder, such as "Docs/a.txt" to
									// "Docs/b.txt", yields "Docs" as both parents, so this
									// comparison invalidates it once. A move between folders
									// invalidates both.
									if (!string.IsNullOrEmpty(newParentFolder) && newParentFolder != oldParentFolder)
									{
										_logger.LogDebug("⚡ Автоматическая инвалидация новой родительской папки: {ParentPath}", newParentFolder);
										_vfsService.NotifyFileModified(newParentFolder.Replace('\\', '/'), true);
									}
								}
								break;
								
							case "Modified":
								_vfsService.NotifyFileModified(path, isDirectory, fileId);
								// A modified directory refreshes only itself; the parent folder is
								// refreshed only when a file changed.
								if (!isDirectory)
								{
									// Для файлов: автоматическая инвалидация родительской папки
									var parentFolderModified = Path.GetDirectoryName(path.Replace('/', '\\'));
									if (!string.IsNullOrEmpty(parentFolderModified))
									{
										_logger.LogDebug("⚡ Автоматическая инвалидация родительской папки: {ParentPath}", parentFolderModified);
										_vfsService.NotifyFileModified(parentFolderModified.Replace('\\', '/'), true);
									}
								}
								break;
						}
					});
				});

			// События для уведомлений о проектах
			_notificationHubConnection.On<Guid, string, string>("OnProjectMemberAdded", (projectId, projectName, projectDescription) =>
			{
				// This and the following handlers share one pattern: marshal to the UI dispatcher,
				// log, then raise the matching public event with the hub arguments unchanged.
				_uiDispatcher.Invoke(() =>
				{
					_logger.LogInformation("📂 Получено уведомление: добавлен в проект {ProjectName} ({ProjectId})", projectName, projectId);
					OnProjectMemberAdded?.Invoke(projectId, projectName, projectDescription);
				});
			});

			_notificationHubConnection.On<Guid>("OnProjectMemberRemoved", (projectId) =>
			{
				_uiDispatcher.Invoke(() =>
				{
					_logger.LogInformation("📂 Получено уведомление: удалён из проекта {ProjectId}", projectId);
					OnProjectMemberRemoved?.Invoke(projectId);
				});
			});
			
			// Обработка уведомлений об изменении блокировки файла
			_notificationHubConnection.On<Guid, long, string, string, bool, string?>("ReceiveFileLockChanged",
				(fileId, userId, userName, machineName, isLocked, filePath) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("🔒 Получено уведомление о блокировке файла: FileId={FileId}, User={UserName}, IsLocked={IsLocked}, Path={Path}", 
							fileId, userName, isLocked, filePath ?? "(null)");
						OnFileLockChanged?.Invoke(fileId, userId, userName, machineName, isLocked, filePath);
					});
				});
			
			// Обработка уведомлений о принудительном перехвате блокировки
			_notificationHubConnection.On<Guid, long, string, long, string>("ReceiveFileLockForceAcquired",
				(fileId, previousUserId, previousUserName, newUserId, newUserName) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("⚠️ Получено уведомление о принудительном перехвате блокировки: FileId={FileId}, Previous={PreviousUserName}, New={NewUserName}", 
							fileId, previousUserName, newUserName);
						OnFileLockForceAcquired?.Invoke(fileId, previousUserId, previousUserName, newUserId, newUserName);
					});
				});
			
			// Обработка уведомлений об инвалидации кэша файла
			_notificationHubConnection.On<Guid, string>("ReceiveFileCacheInvalidated",
				(fileId, reason) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("🗑️ Получено уведомление об инвалидации кэша: FileId={FileId}, Reason={Reason}", 
							fileId, reason);
						_vfsService.InvalidateFileCache(fileId, reason);
					});
				});
			
			// Обработка уведомлений о изменении статуса задачи
			_notificationHubConnection.On<long, string, long>("ReceiveTaskStatusChanged",
				(taskId, newStatus, projectId) =>
				{
					// These older messages carry long ids and no title, so they are only logged
					// and raise no public event.
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("📝 Получено уведомление об изменении статуса задачи (старая версия): TaskId={TaskId}, NewStatus={NewStatus}", 
							taskId, newStatus);
						// НЕ вызываем OnTaskStatusChangedExtended с плейсхолдерами
						_logger.LogDebug("ReceiveTaskStatusChanged (legacy): пропуск OnTaskStatusChangedExtended, TaskId={TaskId}", taskId);
					});
				});
			
			// Обработка уведомлений о назначении исполнителя
			_notificationHubConnection.On<long, long>("ReceiveTaskAssigned",
				(taskId, assigneeId) =>
				{
					// Like the status handler above, assignment messages in this older form are
					// logged and not forwarded.
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("👤 Получено уведомление о назначении исполнителя (старая версия): TaskId={TaskId}, AssigneeId={AssigneeId}", 
							taskId, assigneeId);
						// НЕ вызываем OnTaskAssignedExtended с плейсхолдерами
						_logger.LogDebug("ReceiveTaskAssigned (legacy): пропуск OnTaskAssignedExtended, TaskId={TaskId}", taskId);
					});
				});
			
			// Обработка уведомлений о новых комментариях
			_notificationHubConnection.On<long, string>("ReceiveNewCommentAdded",
				(entityId, entityType) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("💬 Получено уведомление о новом комментарии: EntityId={EntityId}, EntityType={EntityType}", 
							entityId, entityType);
						// The comment message is mapped onto the general notification event with a
						// newly generated id, a built text, Guid.Empty as the entity id because
						// the hub sends a long, unread state, and the current UTC time.
						OnNotificationReceived?.Invoke(Guid.NewGuid(), "NewComment", $"Новый комментарий к {entityType} #{entityId}", entityType, Guid.Empty, false, DateTime.UtcNow);
					});
				});

			// Общие уведомления (все типы)
			_notificationHubConnection.On<NotificationDto>("ReceiveNotification",
				(notification) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("🔔 Получено общее уведомление: Type={Type}, Message={Message}", 
							notification.Type, notification.Message);
						// General notifications are forwarded field by field, with the server's
						// own id, read state and creation time.
						OnNotificationReceived?.Invoke(notification.Id, notification.Type, notification.Message, 
							notification.EntityType, notification.EntityId, notification.IsRead, notification.CreatedAt);
					});
				});

			// События для задач
			_notificationHubConnection.On<Guid, string, string>("OnTaskAssigned",
				(taskId, taskTitle, assignerName) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("📋 Получено уведомление о назначении задачи: TaskId={TaskId}, Title={Title}, Assigner={Assigner}", 
							taskId, taskTitle, assignerName);
						OnTaskAssignedExtended?.Invoke(taskId, taskTitle, assignerName);
					});
				});

			_notificationHubConnection.On<Guid, string, string, string>("OnTaskStatusChanged",
				(taskId, taskTitle, oldStatus, newStatus) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("📝 Получено уведомление об изменении статуса: TaskId={TaskId}, Title={Title}, {OldStatus} -> {NewStatus}", 
							taskId, taskTitle, oldStatus, newStatus);
						OnTaskStatusChangedExtended?.Invoke(taskId, taskTitle, oldStatus, newStatus);
					});
				});

			_notificationHubConnection.On<TaskDto>("OnTaskUpdated", (task) =>
			{
				_uiDispatcher.Invoke(() =>
				{
					_logger.LogInformation("🔄 Получено realtime-обновление задачи: TaskId={TaskId}, Title={Title}, StatusId={StatusId}",
						task.Id, task.Title, task.StatusId);
					// Exceptions from the task notifier are caught inside the dispatcher call and
					// logged as warnings, so they do not propagate out of the hub callback.
					try
					{
						_taskUpdateNotifier.NotifyTaskUpdated(task);
					}
					catch (Exception ex)
					{
						_logger.LogWarning(ex, "⚠️ Ошибка в обработчике OnTaskUpdated для задачи {TaskId}", task.Id);
					}
				});
			});

			_notificationHubConnection.On<TaskFileChangedNotificationDto>("OnTaskFileChanged", (payload) =>
			{
				_uiDispatcher.Invoke(() =>
				{
					_logger.LogInformation("📎 OnTaskFileChanged: {ChangeType} TaskId={TaskId} File={FileName}",
						payload.ChangeType, payload.TaskId, payload.FileName);
					// The server payload is copied field by field into the client model that
					// OnTaskFileChanged subscribers receive.
					var model = new TaskFileChangedClientModel
					{
						TaskId = payload.TaskId,
						ProjectId = payload.ProjectId,
						FileId = payload.FileId,
						FileName = payload.FileName,
						VirtualPath = payload.VirtualPath,
						TaskTitle = payload.TaskTitle,
						TaskReadableId = payload.TaskReadableId,
						ProjectName = payload.ProjectName,
						ChangeType = payload.ChangeType,
						AttachedAt = payload.AttachedAt,
						TotalFilesCount = payload.TotalFilesCount,
						UnreadFilesCount = payload.UnreadFilesCount,
					};
					OnTaskFileChanged?.Invoke(model);
				});
			});

			_notificationHubConnection.On<Guid, string, string, string>("OnUserMentioned",
				(messageId, chatName, mentionedByUserName, messagePreview) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("💬 Получено уведомление об упоминании: Chat={ChatName}, MentionedBy={User}", 
							chatName, mentionedByUserName);
						OnUserMentioned?.Invoke(messageId, chatName, mentionedByUserName, messagePreview);
					});
				});

			_notificationHubConnection.On<Guid, string, DateTime, double>("OnDeadlineApproaching",
				(taskId, taskTitle, deadline, hoursRemaining) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogInformation("⏰ Получено уведомление о приближающемся дедлайне: TaskId={TaskId}, Title={Title}, Remaining={Hours}h", 
							taskId, taskTitle, hoursRemaining);
						OnDeadlineApproaching?.Invoke(taskId, taskTitle, deadline, hoursRemaining);
					});
				});

			// Обработчики переподключения
			_notificationHubConnection.Reconnecting += exception =>
			{
				// Runs when the connection drops and automatic reconnect begins; the UI is told
				// the hub is offline right away.
				_logger.LogWarning(exception, "VFS_SYNC: NotificationHub потерял соединение, начинается реконнект...");
				NotificationConnectionStateChanged?.Invoke(false);
				// Останавливаем heartbeat и записываем последний известный alive-timestamp перед разрывом.
				// При Reconnected запустим heartbeat заново ПОСЛЕ чтения lastAliveBeforeReconnect.
				StopAliveTimestampHeartbeat();
				// The timer is stopped first, so no tick overwrites this value before Reconnected
				// reads it; the file therefore holds the moment of the drop.
				SaveAliveTimestamp(); // Финальный timestamp перед разрывом соединения (best-effort)
				return Task.CompletedTask;
			};

			_notificationHubConnection.Reconnected += async connectionId =>
			{
				// Reconnected runs after automatic reconnect succeeds; the connection id may
				// differ from the one before the drop.
				_logger.LogInformation("VFS_SYNC: NotificationHub реконнект успешен. ConnectionId={ConnectionId}. Начинаем синхронизацию пропущенных VFS-событий...", connectionId);
				NotificationConnectionStateChanged?.Invoke(true);

				// VFS_SYNC: Читаем timestamp ДО перезаписи (время разрыва, записанное при Reconnecting).
				var lastAliveBeforeReconnect = ReadLastAliveTimestamp();

				// Запускаем heartbeat заново: перезаписывает файл текущим временем.
				StartAliveTimestampHeartbeat();

				// VFS_SYNC: Запрашиваем пропущенные события VFS (best-effort, не блокируем реконнект).
				_ = Task.Run(async () =>
				{
					try
					{
						// The timestamp passed here was read before StartAliveTimestampHeartbeat
						// rewrote the file. For example, a drop saved at 12:00:00 and a reconnect
						// at 12:00:40 ask the server for events since 12:00:00.
						await SyncMissedVfsEventsAsync(lastAliveBeforeReconnect);
					}
					catch (Exception syncEx)
					{
						_logger.LogWarning(syncEx, "VFS_SYNC: Ошибка при синхронизации пропущенных событий (best-effort).");
					}
				});
			};

			_notificationHubConnection.Closed += exception =>
			{
				// Closed also runs after automatic reconnect gives up and when
				// StopHubConnectionAsync stops the connection; in each case the timer stops and
				// the final time is kept for the next start.
				if (exception is not null)
				{
					_logger.LogWarning(exception, "VFS_SYNC: NotificationHub закрыт с ошибкой. Пропущенные события будут синхронизированы при следующем подключении.");
				}
				else
				{
					_logger.LogInformation("VFS_SYNC: NotificationHub закрыт штатно.");
				}

				// Останавливаем heartbeat таймер и записываем финальный timestamp.
				// При следующем подключении запустим новый таймер.
				StopAliveTimestampHeartbeat();
				SaveAliveTimestamp();

				NotificationConnectionStateChanged?.Invoke(false);
				return Task.CompletedTask;
			};
		}

		/// <summary>
		/// Регистрация обработчиков событий для ChatHub
		/// </summary>
		private void RegisterChatHubEventHandlers()
		{
			// Guards against registering before the chat connection has been built.
			if (_chatHubConnection == null) return;

			// Обработка получения нового сообщения
			_chatHubConnection.On<MessageDto>("ReceiveMessage",
				(message) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						// Long contents are shortened for the log only: a 120-character message is
						// logged as its first 50 characters followed by "...", while subscribers
						// get the full message.
						_logger.LogInformation("💬 Получено новое сообщение: Chat={ChatId}, User={UserName}, Content={Content}", 
							message.ChatId, message.UserName, message.Content.Length > 50 ? message.Content[..50] + "..." : message.Content);
						OnMessageReceived?.Invoke(message);
					});
				});

			// Обработка индикатора печати
			_chatHubConnection.On<string, long, string, DateTime>("OnUserTyping",
				(chatId, userId, userName, timestamp) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogDebug("⌨️ Пользователь печатает: Chat={ChatId}, UserId={UserId}, UserName={UserName}", 
							chatId, userId, userName);
						OnUserTyping?.Invoke(chatId, userId, userName, timestamp);
					});
				});

			// Обработка прочтения сообщений
			_chatHubConnection.On<string, List<Guid>>("OnMessagesRead",
				(chatId, messageIds) =>
				{
					_uiDispatcher.Invoke(() =>
					{
						_logger.LogDebug("✅ Сообщения прочитаны: Chat={ChatId}, Count={Count}", 
							chatId, messageIds.Count);
						OnMessagesRead?.Invoke(chatId, messageIds);
					});
				});
		}

		/// <summary>
		/// Отправить сообщение в чат
		/// </summary>
		public async Task SendMessageAsync(
			string chatId,
			string content,
			string? parentMessageId = null,
			IReadOnlyList<ChatAttachmentSubmitItem>? attachments = null)
		{
			// Unlike joining or leaving, sending throws when the chat hub is missing or not
			// Connected, so callers must handle InvalidOperationException.
			if (_chatHubConnection == null || _chatHubConnection.State != HubConnectionState.Connected)
			{
				_logger.LogWarning("⚠️ ChatHub не подключен. Невозможно отправить сообщение.");
				throw new InvalidOperationException("ChatHub не подключен");
			}

			try
			{
				// A null or empty attachment list is sent as null; a non-empty one is copied into
				// a List before being serialized.
				var attachmentList = attachments is { Count: > 0 }
					? attachments.ToList()
					: null;
				_logger.LogDebug("📤 Отправка сообщения в чат {ChatId}, вложений: {Count}",
					chatId,
					attachmentList?.Count ?? 0);
				// The arguments are passed by position and must match the parameter order of the
				// server's SendMessage method.
				await _chatHubConnection.InvokeAsync("SendMessage", chatId, content, parentMessageId, attachmentList);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "❌ Ошибка при отправке сообщения в чат {ChatId}", chatId);
				throw;
			}
		}

		/// <summary>
		/// Присоединиться к Chat-комнате
		/// </summary>
		public async Task JoinChatAsync(string chatId)
		{
			// Joining while disconnected only logs a warning and returns, so the caller gets no
			// signal that the room was not joined.
			if (_chatHubConnection == null || _chatHubConnection.State != HubConnectionState.Connected)
			{
				_logger.LogWarning("⚠️ ChatHub не подключен. Невозможно присоединиться к чату.");
				return;
			}

			try
			{
				_logger.LogInformation("🚪 Присоединение к чату {ChatId}", chatId);
				// Errors from the hub call itself are logged and rethrown, unlike the disconnected
				// case above.
				await _chatHubConnection.InvokeAsync("JoinChat", chatId);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "❌ Ошибка при присоединении к чату {ChatId}", chatId);
				throw;
			}
		}

		/// <summary>
		/// Покинуть Chat-комнату
		/// </summary>
		public async Task LeaveChatAsync(string chatId)
		{
			// Leaving while disconnected logs and returns without error.
			if (_chatHubConnection == null || _chatHubConnection.State != HubConnectionState.Connected)
			{
				_logger.LogWarning("⚠️ ChatHub не подключен. Невозможно покинуть чат.");
				return;
			}

			try
			{
				_logger.LogInformation("🚪 Выход из чата {ChatId}", chatId);
				await _chatHubConnection.InvokeAsync("LeaveChat", chatId);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "❌ Ошибка при выходе из чата {ChatId}", chatId);
				throw;
			}
		}

		/// <summary>
		/// Отправить индикатор печати
		/// </summary>
		public async Task SendUserTypingAsync(string chatId)
		{
			// Typing indicators fail fully silently: no log when disconnected, and send errors
			// only reach the debug log.
			if (_chatHubConnection == null || _chatHubConnection.State != HubConnectionState.Connected)
			{
				return; // Silently fail for typing indicators
			}

			try
			{
				await _chatHubConnection.InvokeAsync("UserTyping", chatId);
			}
			catch (Exception ex)
			{
				_logger.LogDebug(ex, "⚠️ Ошибка при отправке индикатора печати в чат {ChatId}", chatId);
			}
		}

		/// <summary>
		/// Отметить сообщения как прочитанные
		/// </summary>
		public async Task MarkMessagesAsReadAsync(string chatId, List<string> messageIds)
		{
			// Marking messages read while disconnected logs a warning and returns; errors from the
			// hub call are rethrown.
			if (_chatHubConnection == null || _chatHubConnection.State != HubConnectionState.Connected)
			{
				_logger.LogWarning("⚠️ ChatHub не подключен. Невозможно отметить сообщения как прочитанные.");
				return;
			}

			try
			{
				_logger.LogDebug("✅ Отметка сообщений как прочитанных: Chat={ChatId}, Count={Count}", 
					chatId, messageIds.Count);
				// The message ids are sent as strings, while the OnMessagesRead event received
				// from the hub carries them as Guids.
				await _chatHubConnection.InvokeAsync("MessagesRead", chatId, messageIds);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "❌ Ошибка при отметке сообщений как прочитанных в чате {ChatId}", chatId);
				throw;
			}
		}

		/// <summary>
		/// Остановка подключений к SignalR хабам
		/// </summary>
		public async Task StopAsync()
		{
			// Защита от повторных вызовов
			if (_isStoppingOrStopped)
			{
				// A quick check of the flag before the semaphore skips a call made while another
				// stop is running.
				_logger.LogDebug("ℹ️ SignalRService: StopAsync уже вызван, пропускаем повторный вызов");
				return;
			}

			// Блокируем конкурентные вызовы через SemaphoreSlim
			if (!await _stopLock.WaitAsync(0))
			{
				_logger.LogDebug("ℹ️ SignalRService: StopAsync уже выполняется в другом потоке");
				return;
			}

			try
			{
				_isStoppingOrStopped = true;

				// VFS_SYNC: Останавливаем heartbeat таймер и записываем финальный timestamp
				// перед закрытием SignalR-соединения.
				StopAliveTimestampHeartbeat();
				// The final timestamp is written before the hubs close, so the next start measures
				// the gap from this moment.
				SaveAliveTimestamp();

				// Остановка NotificationHub с таймаутами
				await StopHubConnectionAsync(_notificationHubConnection, "NotificationHub");
				// Each field is cleared after its stop, so a later StartAsync builds fresh
				// connections instead of returning early.
				_notificationHubConnection = null;

				// Остановка ChatHub с таймаутами
				await StopHubConnectionAsync(_chatHubConnection, "ChatHub");
				_chatHubConnection = null;

				_logger.LogInformation("✅ SignalRService: Все SignalR подключения остановлены");
			}
			finally
			{
				_stopLock.Release();
				// The flag is cleared once the stop finishes, so it marks only a stop in progress,
				// not a stopped service.
				_isStoppingOrStopped = false;
			}
		}

		/// <summary>
		/// Вспомогательный метод для остановки отдельного хаба с таймаутами и защитой
		/// </summary>
		private async Task StopHubConnectionAsync(HubConnection? hubConnection, string hubName)
		{
			// A null connection or one already Disconnected needs no stop or dispose.
			if (hubConnection == null || hubConnection.State == HubConnectionState.Disconnected)
			{
				_logger.LogDebug("ℹ️ {HubName}: подключение уже остановлено или отключено", hubName);
				return;
			}

			_logger.LogInformation("🔌 {HubName}: Начинаем остановку подключения...", hubName);

			var stopWatch = Stopwatch.StartNew();

			try
			{
				_logger.LogDebug("🔌 {HubName}: Вызываем StopAsync() с таймаутом 3 сек...", hubName);
				// Добавляем таймаут для StopAsync (3 секунды)
				using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
				{
					// The same token is given to StopAsync and to an infinite delay; when it fires
					// after 3 seconds the delay ends as canceled, so WhenAny returns by then even
					// if stopping hangs.
					var stopTask = hubConnection.StopAsync(cts.Token);
					var timeoutTask = Task.Delay(Timeout.Infinite, cts.Token);
					var completedTask = await Task.WhenAny(stopTask, timeoutTask);

					// When the stop times out, DisposeAsync is skipped and only a warning is
					// logged.
					if (completedTask == timeoutTask)
					{
						_logger.LogWarning("⚠️ {HubName}: StopAsync() превысил таймаут 3 сек", hubName);
					}
					else
					{
						stopWatch.Stop();
						_logger.LogDebug("🔌 {HubName}: StopAsync() завершен за {ElapsedMs}ms", hubName, stopWatch.ElapsedMilliseconds);

						stopWatch.Restart();
						_logger.LogDebug("🔌 {HubName}: Вызываем DisposeAsync()...", hubName);
						// Добавляем таймаут для DisposeAsync (2 секунды)
						using (var disposeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
						{
							// The 2-second token is passed only to the delay, not to DisposeAsync,
							// so a slow dispose keeps running in the background after this method
							// returns.
							var disposeTask = hubConnection.DisposeAsync().AsTask();
							var disposeTimeoutTask = Task.Delay(Timeout.Infinite, disposeCts.Token);
							var disposeCompletedTask = await Task.WhenAny(disposeTask, disposeTimeoutTask);

							if (disposeCompletedTask == disposeTimeoutTask)
							{
								_logger.LogWarning("⚠️ {HubName}: DisposeAsync() превысил таймаут 2 сек", hubName);
							}
							else
							{
								stopWatch.Stop();
								_logger.LogDebug("🔌 {HubName}: DisposeAsync() завершен за {ElapsedMs}ms", hubName, stopWatch.ElapsedMilliseconds);
							}
						}
					}
				}

				_logger.LogInformation("✅ {HubName}: Подключение остановлено", hubName);
			}
			catch (Exception ex)
			{
				// Errors are logged and not rethrown, so StopAsync still goes on to stop the chat
				// hub.
				_logger.LogError(ex, "❌ {HubName}: Ошибка при остановке подключения", hubName);
				// Не перебрасываем ошибку, продолжаем остановку других подключений
			}
		}

		// ---------------------------------------------------------------
		// VFS_SYNC: Периодический heartbeat timestamp + синхронизация пропущенных VFS-событий
		// при переподключении NotificationHub.
		//
		// 1. Каждые 60 секунд обновляем файл last_signalr_alive.txt (heartbeat).
		//    Это даёт оценку "последнего живого момента" даже при аварийном завершении.
		// 2. При подключении (StartAsync) и реконнекте (Reconnected) читаем timestamp
		//    и запрашиваем пропущенные события с сервера.
		// ---------------------------------------------------------------

		/// <summary>
		/// Путь к файлу heartbeat-timestamp.
		/// </summary>
		private static readonly string AliveTimestampFilePath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"BrameLor", "last_signalr_alive.txt");

		/// <summary>
		/// Интервал периодической записи heartbeat-timestamp.
		/// 60 секунд — баланс между точностью и нагрузкой на диск.
		/// </summary>
		private static readonly TimeSpan AliveTimestampInterval = TimeSpan.FromSeconds(60);

		/// <summary>
		/// Таймер периодической записи heartbeat-timestamp.
		/// Пока NotificationHub подключен — обновляем файл каждые AliveTimestampInterval.
		/// При закрытии (Closed/Reconnecting) — записываем финальный timestamp и останавливаем таймер.
		/// </summary>
		private System.Threading.Timer? _aliveTimestampTimer;

		/// <summary>
		/// Запустить периодический таймер heartbeat-timestamp.
		/// Вызывается после подключения NotificationHub.
		/// </summary>
		private void StartAliveTimestampHeartbeat()
		{
			// Записываем первый timestamp сразу, чтобы всегда иметь свежую точку отсчёта
			SaveAliveTimestamp();

			// Disposing any earlier timer first keeps a repeated start, as on each reconnect, from
			// leaving two timers writing the file.
			_aliveTimestampTimer?.Dispose();
			// Ticks begin one interval after creation because the first write happened just above.
			// While connected the file is at most about 60 seconds old, so after a crash the sync
			// window may start up to that long before the real drop.
			_aliveTimestampTimer = new System.Threading.Timer(
				callback: _ => SaveAliveTimestamp(),
				state: null,
				dueTime: AliveTimestampInterval,
				period: AliveTimestampInterval);

			_logger.LogDebug("VFS_SYNC: Heartbeat таймер запущен (интервал: {Interval} сек)", AliveTimestampInterval.TotalSeconds);
		}

		/// <summary>
		/// Остановить периодический таймер heartbeat-timestamp.
		/// Вызывается при закрытии (Closed) и перед переподключением (Reconnecting).
		/// </summary>
		private void StopAliveTimestampHeartbeat()
		{
			// With no timer running, the dispose is skipped and only the log line runs.
			_aliveTimestampTimer?.Dispose();
			_aliveTimestampTimer = null;
			_logger.LogDebug("VFS_SYNC: Heartbeat таймер остановлен.");
		}

		/// <summary>
		/// Записать текущее время (UTC) в файл last_signalr_alive.txt.
		/// Форматирование ISO 8601 — через формат 'O' (Round-trip) для надёжного парсинга.
		/// Best-effort: ошибки записи не блокируют работу приложения.
		/// </summary>
		private void SaveAliveTimestamp()
		{
			try
			{
				// The folder under LocalApplicationData is created on the first write if it does
				// not yet exist.
				var dir = Path.GetDirectoryName(AliveTimestampFilePath);
				if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}
				// The whole file is replaced by one round-trip string; for a UTC time it ends in
				// "Z", which the reader relies on to restore the UTC kind.
				File.WriteAllText(AliveTimestampFilePath, DateTime.UtcNow.ToString("O"));
			}
			catch (Exception ex)
			{
				_logger.LogDebug(ex, "VFS_SYNC: Не удалось записать heartbeat timestamp (best-effort).");
			}
		}

		/// <summary>
		/// Прочитать последний heartbeat-timestamp.
		/// Возвращает null если файл отсутствует или повреждён (первый запуск).
		/// </summary>
		private DateTime? ReadLastAliveTimestamp()
		{
			try
			{
				// A missing file yields null, which makes the sync skip itself as on a first run.
				if (!File.Exists(AliveTimestampFilePath))
				{
					_logger.LogDebug("VFS_SYNC: Файл heartbeat не найден (первый запуск).");
					return null;
				}

				var content = File.ReadAllText(AliveTimestampFilePath).Trim();
				// RoundtripKind keeps the UTC kind from the trailing "Z", so the sync's
				// subtraction from DateTime.UtcNow compares two UTC values; unparsable content
				// also yields null.
				if (DateTime.TryParse(content, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
				{
					_logger.LogDebug("VFS_SYNC: Прочитан heartbeat timestamp: {Timestamp:O}", dt);
					return dt;
				}

				_logger.LogWarning("VFS_SYNC: Не удалось распарсить heartbeat timestamp: '{Content}'", content);
				return null;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "VFS_SYNC: Ошибка чтения heartbeat файла.");
				return null;
			}
		}

		/// <summary>
		/// Синхронизировать пропущенные VFS-события с сервера.
		/// Сервер возвращает события, произошедшие после lastAliveAt.
		/// Если события есть — воспроизводим через те же методы инвалидации кеша,
		/// что и при онлайн-получении уведомлений.
		///
		/// Вызывается из StartAsync (при первом подключении) и из Reconnected (после потери соединения).
		/// </summary>
		/// <param name="lastAliveAt">Последний timestamp когда соединение было живо (null = первый запуск, пропускаем).</param>
		private async Task SyncMissedVfsEventsAsync(DateTime? lastAliveAt)
		{
			// Null means no usable timestamp, from either a missing or an unreadable file, so
			// there is no starting point to ask the server from.
			if (lastAliveAt == null)
			{
				_logger.LogInformation("VFS_SYNC: Нет heartbeat timestamp (первый запуск). Пропускаем синхронизацию.");
				return;
			}

			var timeSinceLastAlive = DateTime.UtcNow - lastAliveAt.Value;
			_logger.LogInformation(
				"VFS_SYNC: Последний heartbeat: {LastAlive:O} ({TimeSince} назад). Запрашиваем пропущенные события...",
				lastAliveAt.Value, timeSinceLastAlive);

			// Оффлайн менее 2 секунд — нет смысла запрашивать (транзиентные сетевые сбои)
			if (timeSinceLastAlive.TotalSeconds < 2)
			{
				// For example, a drop saved at 12:00:00.0 and a sync at 12:00:01.5 give 1.5
				// seconds, so no request is sent.
				_logger.LogDebug("VFS_SYNC: Оффлайн < 2 сек — синхронизация не требуется.");
				return;
			}

			try
			{
				// Trailing slashes are trimmed so joining with "/api/v1/..." produces a single
				// slash.
				var baseUrl = _configuration["ApiSettings:BaseUrl"]?.TrimEnd('/');
				if (string.IsNullOrEmpty(baseUrl))
				{
					_logger.LogWarning("VFS_SYNC: ApiSettings:BaseUrl не настроен. Синхронизация невозможна.");
					return;
				}

				// Without a token the request would be unauthorized, so the sync stops before any
				// network call.
				var accessToken = _tokenService.GetAccessToken();
				if (string.IsNullOrEmpty(accessToken))
				{
					_logger.LogWarning("VFS_SYNC: Токен авторизации недоступен. Синхронизация невозможна.");
					return;
				}

				// Формируем URL: GET /api/v1/vfs/events?since=<ISO 8601>
				var sinceParam = Uri.EscapeDataString(lastAliveAt.Value.ToString("O"));
				// The round-trip timestamp is percent-encoded so its colons and any "+" offset
				// survive in the query string.
				var requestUrl = $"{baseUrl}/api/v1/vfs/events?since={sinceParam}";

				// A new client is created and disposed per sync; exceeding its 15-second timeout
				// surfaces as TaskCanceledException, which is caught below.
				using var httpClient = new HttpClient();
				httpClient.Timeout = TimeSpan.FromSeconds(15); // Короткий таймаут — это фоновая синхронизация
				httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

				var response = await httpClient.GetAsync(requestUrl);
				// Non-success statuses are logged and end the sync with no retry.
				if (!response.IsSuccessStatusCode)
				{
					_logger.LogWarning(
						"VFS_SYNC: Сервер вернул {StatusCode} при запросе VFS-событий. Синхронизация пропущена.",
						(int)response.StatusCode);
					return;
				}

				var json = await response.Content.ReadAsStringAsync();
				// Case-insensitive matching lets camelCase JSON names fill the PascalCase DTO
				// properties.
				var syncResponse = JsonSerializer.Deserialize<VfsEventsSyncResponse>(json, new JsonSerializerOptions
				{
					PropertyNameCaseInsensitive = true
				});

				// A JSON null body, a missing events array or an empty one all end the sync here.
				if (syncResponse?.Events == null || syncResponse.Events.Count == 0)
				{
					_logger.LogInformation("VFS_SYNC: Пропущенных VFS-событий нет. Кеш актуален.");
					return;
				}

				_logger.LogInformation(
					"VFS_SYNC: Получено {Count} пропущенных VFS-событий, HasMore={HasMore}. Воспроизводим...",
					syncResponse.Events.Count, syncResponse.HasMore);

				// Если HasMore == true — пропущено слишком много событий.
				// В этом случае выполняем полную инвалидацию всего кеша.
				if (syncResponse.HasMore)
				{
					// When the server reports more events than it returned, replaying the partial
					// list would miss later changes, so every cache is reset and the returned list
					// is ignored.
					_logger.LogWarning("VFS_SYNC: Слишком много пропущенных событий (>1000). Выполняем полную инвалидацию всех кешей.");
					await _vfsService.InvalidateAllCachesAsync();
					return;
				}

				// Воспроизводим каждое пропущенное событие через существующие методы инвалидации.
				int replayed = 0;
				foreach (var evt in syncResponse.Events)
				{
					try
					{
						// Replay uses the same VFS methods as the live handler, but without
						// parent-folder invalidation and without raising OnVfsChange.
						switch (evt.ChangeType)
						{
							case "Created":
								_vfsService.NotifyFileCreated(evt.Path, evt.IsDirectory, evt.FileId);
								break;
							case "Deleted":
								_vfsService.NotifyFileDeleted(evt.Path, evt.IsDirectory, evt.FileId);
								break;
							case "Renamed":
								if (!string.IsNullOrEmpty(evt.OldPath))
								{
									_vfsService.NotifyFileRenamed(evt.OldPath, evt.Path, evt.IsDirectory, evt.FileId);
								}
								break;
							case "Modified":
								_vfsService.NotifyFileModified(evt.Path, evt.IsDirectory, evt.FileId);
								break;
							default:
								_logger.LogDebug("VFS_SYNC: Неизвестный тип события: {ChangeType}", evt.ChangeType);
								break;
						}
						// The counter grows for every event whose switch finishes, including
						// unknown types and renames without an old path; only events whose VFS
						// call throws are left out.
						replayed++;
					}
					catch (Exception ex)
					{
						// One failing event is logged and the loop continues with the rest.
						_logger.LogDebug(ex, "VFS_SYNC: Ошибка воспроизведения события {ChangeType} {Path} (best-effort).", evt.ChangeType, evt.Path);
					}
				}

				_logger.LogInformation(
					"VFS_SYNC: Синхронизация завершена. Воспроизведено {Replayed}/{Total} событий за период {TimeSince}.",
					replayed, syncResponse.Events.Count, timeSinceLastAlive);
			}
			catch (HttpRequestException ex)
			{
				// Network failures are logged as warnings; the next reconnect starts a fresh sync
				// from its own timestamp.
				_logger.LogWarning(ex, "VFS_SYNC: Сервер недоступен для синхронизации VFS-событий (best-effort).");
			}
			catch (TaskCanceledException)
			{
				// The HttpClient timeout arrives here as a cancellation, not as an
				// HttpRequestException.
				_logger.LogWarning("VFS_SYNC: Таймаут запроса VFS-событий (15 сек).");
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "VFS_SYNC: Неожиданная ошибка синхронизации VFS-событий (best-effort).");
			}
		}

		/// <summary>
		/// DTO ответа GET /api/v1/vfs/events?since=...
		/// </summary>
		private class VfsEventsSyncResponse
		{
			/// <summary>
			/// Starts as an empty list so a response without the property is treated as having no
			/// events.
			/// </summary>
			public List<VfsEventSyncDto> Events { get; set; } = new();
			/// <summary>
			/// True when the server holds more events than it returned; it switches the sync to a
			/// full cache reset.
			/// </summary>
			public bool HasMore { get; set; }
		}

		/// <summary>
		/// Одно VFS-событие для синхронизации при реконнекте.
		/// </summary>
		private class VfsEventSyncDto
		{
			public string Path { get; set; } = string.Empty;
			public string ChangeType { get; set; } = string.Empty;
			public bool IsDirectory { get; set; }
			public string? OldPath { get; set; }
			public Guid? FileId { get; set; }
			public DateTime OccurredAt { get; set; }
		}

		/// <summary>
		/// DisposeAsync stops the connections unless a stop is already running, then disposes the
		/// timer and the semaphore; errors are logged, not thrown.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			_logger.LogInformation("🗑️ SignalRService: Начинаем DisposeAsync...");

			try
			{
				// Только вызываем StopAsync если еще не вызван
				if (!_isStoppingOrStopped)
				{
					// Because StopAsync clears the flag when it finishes, this branch runs after
					// an earlier completed stop too; StopAsync then finds null connections and
					// only rewrites the timestamp.
					await StopAsync();
				}
				else
				{
					_logger.LogDebug("ℹ️ SignalRService: DisposeAsync пропускает StopAsync (уже остановлен)");
				}

				// Освобождаем ресурсы
				_aliveTimestampTimer?.Dispose();

				// Освобождаем ресурсы
				_stopLock?.Dispose();

				// After this point StopAsync must not be called again, because WaitAsync on the
				// disposed semaphore throws ObjectDisposedException.
				_logger.LogInformation("✅ SignalRService: DisposeAsync завершен успешно");
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "❌ SignalRService: Ошибка в DisposeAsync");
			}
		}
	}
}
