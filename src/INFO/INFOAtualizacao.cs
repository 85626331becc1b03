/*
 * An update record: version, mandatory flag and Base64 file; IsUltimaVersao is not persisted.
 */
namespace INFO
{
    public class INFOAtualizacao
    {
        public string Versao { get; set; }
        public bool IsAtualizacaoObrigatoria { get; set; }
        public bool IsUltimaVersao { get; set; }
        public string ArquivoAtualizacaoBase64 { get; set; }
    }
}
