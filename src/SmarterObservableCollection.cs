using System.Collections.ObjectModel;

namespace TeldeLor
{
    /// <summary>
    /// The observable list the app binds its grouped and queued folder lists to.
    /// </summary>
    public class SmarterObservableCollection<T> : ObservableCollection<T>
    {
    }
}
