namespace Nordetia.Core.Services.Licensing
{
    /// <summary>
    /// States of the people-count warning, passed to the dashboard as an int: Collapsed hides it,
    /// Visible warns near the limit, Visible1 at the limit and Visible2 past it.
    /// </summary>
    public enum VisibilitySates
    {
        Collapsed = 0,
        Visible = 1,
        Visible1 = 2,
        Visible2 = 3
    }
}
