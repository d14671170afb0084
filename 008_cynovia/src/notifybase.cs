/*
 * Base for model classes: subclasses call OnPropertyChanged with a property name to raise
 * PropertyChanged for bound UI.
 */
using System.ComponentModel;

namespace cynovia
{
    /// <summary>
    /// Base class of all model classes.
    /// 将用于属性判断是否改变且需要通知UI的類寫成完整的，允許改變才通知，其他普通屬性則用以下語句通知
    /// 不加判斷，直接OnPropertyChanged("TxtInfo");
    /// </summary>
    public class notifybase : INotifyPropertyChanged
    {
        protected notifybase()
        {
        }

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler first keeps it from turning null between the check and the call
            // if a subscriber detaches.
            var temp = PropertyChanged;

            if (temp != null)
            {
                temp(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
