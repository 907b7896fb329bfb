/*
 * Tests MainMod's rounding, discount and number-format helpers and CSSL decryption by comparing
 * fixed inputs with expected outputs.
 */
using System.Globalization;
using System.Threading;
using EncDec;
using VerbaPadService;
using Xunit;

public class MainModTests
{
    /// <summary>
    /// The rows set three modes. Mode 0 rounds halves away from zero, mode 1 rounds any remainder
    /// up in magnitude (2.671 becomes 2.68) and mode 2 drops it (2.679 becomes 2.67). A double
    /// holds 2.675 as slightly less than 2.675, so plain Math.Round would give 2.67 where 2.68 is
    /// expected.
    /// </summary>
    [Theory]
    [InlineData(2.675, 2, 0, 2.68)]
    [InlineData(-2.675, 2, 0, -2.68)]
    [InlineData(2.671, 2, 1, 2.68)]
    [InlineData(-2.671, 2, 1, -2.68)]
    [InlineData(2.679, 2, 2, 2.67)]
    [InlineData(1234.5, 0, 0, 1235)]
    public void ArredondaVal_rounds_by_mode_and_decimals(double valor, int casas, int modo, double esperado)
    {
        Assert.Equal(esperado, MainMod.ArredondaVal(valor, casas, modo));
    }

    [Fact]
    public void CalculaValoresDescontos_cascades_and_rounds_each_discount()
    {
        // Each discount applies to what the one before leaves: 10% of 100 is 10, 10% of the
        // remaining 90 is 9, and 5.5% of 81 is 4.455, which is expected as 4.46.
        MainMod.CalculaValoresDescontos(100, 2, 10, 10, 5.5, out double v1, out double v2, out double v3);
        Assert.Equal(10, v1);
        Assert.Equal(9, v2);
        Assert.Equal(4.46, v3);
    }

    [Fact]
    public void Separator_conversions_and_parsing_follow_a_comma_culture()
    {
        CultureInfo antes = Thread.CurrentThread.CurrentCulture;
        // pt-PT writes and reads decimals with a comma, so these calls convert between the point
        // form and the thread culture's form.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-PT");
        try
        {
            Assert.Equal("1,5", MainMod.AlteraSepValorParaSistema("1.5"));
            Assert.Equal(1.5, MainMod.drdouble(MainMod.AlteraSepValorParaSistema("1.5")));
            Assert.Equal("2.25", MainMod.AlteraSepValorParaPonto(2.25.ToString("G")));
            Assert.Equal(0, MainMod.drint("abc"));
        }
        finally
        {
            // Restoring the culture keeps it from reaching later tests that run on this thread.
            Thread.CurrentThread.CurrentCulture = antes;
        }
    }

    [Fact]
    public void CSSL_decrypts_a_password_ciphered_with_the_same_key()
    {
        Assert.Equal("Segredo1234", new CSSL().Decrypt("3bYLtWbpx3ytNX3fsFFKeS==", "chave-secreta"));
    }
}
