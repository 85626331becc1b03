/*
 * Holds an encryption call's answer as raw JSON text, unparsed.
 */
namespace INFO
{
    public class INFOEncryptParametro
    {
        public string JsonRetornoAPI { get; set; }
    }
}
