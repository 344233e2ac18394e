using System.Collections.Generic;
using System.ComponentModel;

namespace Technolog.Solnelix
{
    /// <summary>
    /// Список с поддержкой отмены рассылки сообщений об обновлении позиций
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class MyBindingList<T> : BindingList<T>
    {
        public MyBindingList(IList<T> list) : base(list)
        {
        }

        /// <summary>
        /// Only stored; the override below does not read it.
        /// </summary>
        public bool EnableChangeNotifications { get; set; }

        /// <summary>
        /// Empty override: no ListChanged event is ever raised, so bound controls are not refreshed
        /// by list edits.
        /// </summary>
        protected override void OnListChanged(ListChangedEventArgs e)
        {
        }
    }
}
