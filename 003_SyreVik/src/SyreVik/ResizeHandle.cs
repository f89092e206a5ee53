namespace SyreVik
{
    /// <summary>
    /// De acht grepen op de hoeken en de zijden, plus het lichaam.
    /// De letters zeggen in welke windrichting ze naar buiten wijzen.
    /// </summary>
    public enum ResizeHandle
    {
        None, NW, N, NE, W, E, SW, S, SE, Body
    }
}
