/*
 * Carries the data read from a QR code as one string.
 */
namespace EventsWS
{
    public class QRCodeReadRequest
    {
        public string QrCodeData { get; set; }
    }
}
