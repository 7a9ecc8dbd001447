// A gift or audience entry read from the live page is the same data the commercial prompt and the
// relationship tracker read (user_name, level, value, rank, source, gift, timestamp).
global using LiveGiftSnapshot = LiveCoachAI.Windows.AiCommercialRankInput;
