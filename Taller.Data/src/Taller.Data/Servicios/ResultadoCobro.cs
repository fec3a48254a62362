/*
 * Outcomes of recording a payment; Registrado is 0, so default(ResultadoCobro) reads as success.
 */
namespace Taller.Data;

public enum ResultadoCobro
{
    Registrado,
    FacturaNoEncontrada,
    FacturaAnulada,
    YaEstabaSaldada,
    ImporteNoValido,
}
