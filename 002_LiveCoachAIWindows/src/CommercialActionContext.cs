/*
 * Immutable record describing a live room's commercial situation, which a reminder assessment can
 * carry as optional context.
 */
namespace LiveCoachAI.Windows;

internal sealed record CommercialActionContext(
    string RoomSituation,
    string RoomStage,
    int ViewerCount,
    int? Heat,
    string HeatSignal,
    string CurrentBusinessObjective,
    string PotentialGain,
    string ExecutionTiming,
    string DoNotDo,
    string SuccessSignal,
    string NoResponsePlan);
