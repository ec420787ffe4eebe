namespace EINVOICE.VALIDATION.Entities
{
    /// <summary>
    /// System error codes, not found in the invoice error catalogue.
    /// </summary>
    public enum ERROR_HETHONG
    {
        LOI_KHONG_TIM_THAY = 1
    }
}
