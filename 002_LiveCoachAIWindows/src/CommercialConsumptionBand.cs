namespace LiveCoachAI.Windows;

/// <summary>
/// A viewer's spend tier read from the platform level: LevelNumber is null when no level could be
/// read, and SpendPowerScore feeds the commercial priority score.
/// </summary>
internal sealed record CommercialConsumptionBand(int? LevelNumber, string ConsumptionTier, string SpendRangeYuan, int SpendPowerScore);
