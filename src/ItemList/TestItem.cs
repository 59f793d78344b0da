/*
 * A bindable row for the step list and script button log, holding index, name, item, result, value
 * and enabled flag. Each setter stores the value and raises PropertyChanged, so the bound list
 * view updates immediately.
 */
using GalaSoft.MvvmLight;

namespace ItemList
{
    /// <summary>
    /// 测试项列表显示项(步骤列表, 脚本按钮日志)
    /// </summary>
    public class TestItem : ViewModelBase
    {
        private int _index;
        private string _name;
        private string _item;
        private string _result;
        private string _value;
        private bool _isEnable;

        /// <summary>
        /// Setters notify even when the value is unchanged.
        /// </summary>
        public int Index
        {
            get => _index;
            set { _index = value; RaisePropertyChanged(() => Index); }
        }

        public string Name
        {
            get => _name;
            set { _name = value; RaisePropertyChanged(() => Name); }
        }

        public string Item
        {
            get => _item;
            set { _item = value; RaisePropertyChanged(() => Item); }
        }

        public string Result
        {
            get => _result;
            set { _result = value; RaisePropertyChanged(() => Result); }
        }

        public string Value
        {
            get => _value;
            set { _value = value; RaisePropertyChanged(() => Value); }
        }

        public bool IsEnable
        {
            get => _isEnable;
            set { _isEnable = value; RaisePropertyChanged(() => IsEnable); }
        }
    }
}
