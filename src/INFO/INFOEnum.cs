/*
 * Groups two enums: the authentication kinds (QR code or push) and the provider kinds CSP and CNG.
 */
namespace INFO
{
    public class INFOEnum
    {
        public enum TIPO_AUTENTICACAO
        {
            QRCODE,
            PUSH
        }

        public enum TIPO_SERVICE_PROVIDER
        {
            CSP,
            CNG
        }
    }
}
