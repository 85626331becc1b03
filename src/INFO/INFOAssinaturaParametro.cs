/*
 * Holds a signing call's answer as raw JSON text, unparsed.
 */
namespace INFO
{
    public class INFOAssinaturaParametro
    {
        public string JsonRetornoAPI { get; set; }
    }
}
