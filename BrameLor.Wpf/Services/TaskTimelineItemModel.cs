// The client's name for the timeline item the server sends (api/tasks/my/timeline).
global using TaskTimelineItemModel = BrameLor.Application.Tasks.Common.TaskTimelineItemDto;
