namespace BrameLor.Application.Admin.Common;

/// <summary>
/// DTO לבקשת שחזור מסד נתונים מקובץ גיבוי
/// </summary>
/// <param name="FileName">שם הקובץ להחזרה</param>
/// <param name="Confirm">אישור פעולה</param>
public record DatabaseRestoreRequestDto(
    string FileName,
    string Confirm
);
