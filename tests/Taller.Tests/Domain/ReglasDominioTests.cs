/*
 * Domain-rule tests with no database: NIF and IBAN check digits, the chained VeriFactu
 * fingerprint, the invoice type code, and how permissions set by hand on a user override the role
 * defaults.
 */
using Taller.Domain;

namespace Taller.Tests.Domain;

public class ReglasDominioTests
{
    [Theory]
    [InlineData("12345678Z", true)]   // DNI
    [InlineData("X1234567L", true)]   // NIE
    [InlineData("B12345674", true)]   // CIF con dígito de control
    [InlineData("12345678A", false)]  // letra de control equivocada
    [InlineData("B12345675", false)]  // dígito de control equivocado
    public void ValidadorNif_comprueba_la_letra_o_digito_de_control(string nif, bool valido)
        => Assert.Equal(valido, ValidadorNif.EsValido(nif));

    /// <summary>
    /// The two IBANs differ only in the check digits after the country code, so the second one must
    /// fail.
    /// </summary>
    [Theory]
    [InlineData("ES91 2100 0418 4502 0005 1332", true)]
    [InlineData("ES92 2100 0418 4502 0005 1332", false)]
    public void ValidadorIban_comprueba_los_digitos_de_control(string iban, bool valido)
        => Assert.Equal(valido, ValidadorIban.EsValido(iban));

    [Fact]
    public void Huella_Verifactu_coincide_con_el_ejemplo_de_la_AEAT_y_encadena_la_anterior()
    {
        var huella = Verifactu.CalcularHuella("89890001K", "12345678/G33", new DateTime(2024, 1, 1),
            "F1", 12.35m, 123.45m, null, "2024-01-01T19:20:30+01:00");
        // The first fingerprint has no previous hash. Passing it as the previous one, with every
        // other field the same, must change the result, and that is what chains each record to the
        // one before.
        Assert.Equal("3C464DAF61ACB827C65FDA19F352A4E3BDC2C640E9E9FC4CC058073F38F12F60", huella);

        var encadenada = Verifactu.CalcularHuella("89890001K", "12345678/G33", new DateTime(2024, 1, 1),
            "F1", 12.35m, 123.45m, huella, "2024-01-01T19:20:30+01:00");
        Assert.NotEqual(huella, encadenada);
        Assert.Equal("R5", Verifactu.TipoFacturaCodigo(TipoFactura.Rectificativa, TipoFactura.Simplificada));
    }

    [Fact]
    public void Permisos_del_rol_y_los_marcados_a_mano()
    {
        Assert.Equal(Permisos.Todos.Length, Permisos.DelRol(RolUsuario.Jefe).Count);
        Assert.DoesNotContain(Permiso.Configuracion, Permisos.DelRol(RolUsuario.Recepcionista));
        Assert.False(Permisos.Tiene(new Usuario { Rol = RolUsuario.Mecanico }, Permiso.Clientes));

        // Los marcados a mano mandan sobre el rol, y "todo desmarcado" no vuelve al rol.
        var jefeRecortado = new Usuario { Rol = RolUsuario.Jefe, Permisos = Permisos.Serializar([Permiso.Agenda]) };
        Assert.False(Permisos.Tiene(jefeRecortado, Permiso.Configuracion));
        // EsCuentaConMando is false once the list set by hand leaves out the Jefe's permissions.
        Assert.False(Permisos.EsCuentaConMando(jefeRecortado));
        Assert.Empty(Permisos.Efectivos(new Usuario { Rol = RolUsuario.Jefe, Permisos = Permisos.Serializar([]) }));
    }
}
