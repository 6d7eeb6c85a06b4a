/*
 * Pairs a board card with the status id it moves to.
 */
namespace BrameLor.Wpf.ViewModels.Tasks;

public sealed record TaskBoardMoveRequest(TaskBoardCardModel Card, long TargetStatusId);
