namespace TeltaVio
{
    // Texts for the error codes IQ gives when it refuses a submitted document.
    static class IQApiErrorHelper
    {
        // Note for the IQ_Error_Code of the whole request
        public static string GetIQErrorNote(int code)
        {
            switch (code)
            {
                case 1:
                    return "Authentication refused: check the IQ Company Number, IQ Terminal Number, IQ User Number, IQ User Password and IQ Partner Passphrase settings.";
                case 2:
                    return "Document rejected: see the line errors.";
                default:
                    return $"Unknown IQ error code {code}.";
            }
        }

        // Description of a document line's Error_Code: the IQ import errors that the override
        // settings name, in their order, then a missing stock item.
        public static string GetDocumentErrorDescription(int code)
        {
            switch (code)
            {
                case 1:
                    return "Negative stock";
                case 2:
                    return "Account on hold";
                case 3:
                    return "Stock on hold";
                case 4:
                    return "Sales rep on hold";
                case 5:
                    return "Invalid line sales rep";
                case 6:
                    return "Stock item not found";
                default:
                    return $"Unknown document error code {code}";
            }
        }
    }
}
