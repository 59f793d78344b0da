// Stand-in for HandyControl (HandyControl.Data.FunctionEventArgs<T>), which NuGet does not serve here.
// Only the member this program calls: the event's value, Info.
using System;

namespace HandyControl.Data
{
    public class FunctionEventArgs<T> : EventArgs
    {
        public FunctionEventArgs(T info)
        {
            Info = info;
        }

        public T Info { get; set; }
    }
}
