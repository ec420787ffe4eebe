namespace EINVOICE.VALIDATION.Entities
{
    /// <summary>
    /// The step an invoice is checked for; ExecuteValidation.SetType picks the checks from it.
    /// </summary>
    public enum VALID_TYPE
    {
        IMPORT_HOADON = 1,
        LUU_HOA_DON = 2,
        CAP_SO_HOA_DON = 3,
        KY_SO_HOA_DON = 4,
        XAC_THUC_HOA_DON = 5
    }
}
