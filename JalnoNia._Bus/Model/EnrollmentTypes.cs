/*
 * Enrollment exchange: an agent id and PEM CSR go out, and PEM certificate and CA certificate, or
 * an error, come back.
 */
namespace JalnoNia._Bus.Model;

public class EnrollmentRequestMessage
{
    public string? AgentId { get; set; }
    public string? CsrPem { get; set; }
}

public class EnrollmentResponseMessage
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? CertificatePem { get; set; }
    public string? CaCertificatePem { get; set; }
}
