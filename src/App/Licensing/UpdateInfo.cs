namespace App.Licensing
{
    /// <summary>
    /// The update that an ErrorEventArgs refers to.
    /// </summary>
    public class UpdateInfo
    {
    }
}
