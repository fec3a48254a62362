// Sustituto (stand-in) de QuestPDF, que NuGet no sirve aquí: solo lo que usan los generadores de Taller.Data.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType? License { get; set; }
}
