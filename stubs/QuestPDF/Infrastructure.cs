// Sustituto (stand-in) de QuestPDF: tipos de QuestPDF.Infrastructure que nombran los generadores.
namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

/// <summary>Hueco donde se coloca un elemento; las extensiones de QuestPDF.Fluent lo rellenan.</summary>
public interface IContainer { }

public interface IDocumentContainer { }
