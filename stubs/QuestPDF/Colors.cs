// Sustituto (stand-in) de QuestPDF: los colores (paleta Material) que usan los generadores.
namespace QuestPDF.Helpers;

public static class Colors
{
    public static class Grey
    {
        public const string Medium = "#9E9E9E";
        public const string Lighten2 = "#E0E0E0";
        public const string Darken2 = "#616161";
    }

    public static class Red { public const string Medium = "#F44336"; }

    public static class Green { public const string Darken2 = "#388E3C"; }

    public static class Orange { public const string Medium = "#FF9800"; }
}
