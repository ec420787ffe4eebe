namespace EINVOICE.VALIDATION.Entities
{
    /// <summary>
    /// One entry of the error catalogue: the code and its descriptions.
    /// </summary>
    public class ErrorMessage
    {
        public string CODE { get; set; }
        public string EN_DESCRIPTION { get; set; }
        public string VN_DESCRIPTION { get; set; }
    }
}
