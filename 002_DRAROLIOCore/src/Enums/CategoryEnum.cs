namespace DRAROLIO.Core.Enums
{
    /// <summary>
    /// Log categories.
    /// </summary>
    public enum CategoryEnum
    {
        PETICIONES_IA,
        JOB_INGRESAR_FESTIVOS
    }
}
