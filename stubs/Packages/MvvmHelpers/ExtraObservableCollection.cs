// Stand-in for MvvmHelpers' ExtraObservableCollection<T> (not in the served
// Refractored.MvvmHelpers 1.6.2): the served ObservableRangeCollection<T> under the name the
// app uses.
using System.Collections.Generic;

namespace MvvmHelpers
{
    public class ExtraObservableCollection<T> : ObservableRangeCollection<T>
    {
        public ExtraObservableCollection()
        {
        }

        public ExtraObservableCollection(IEnumerable<T> collection) : base(collection)
        {
        }
    }
}
