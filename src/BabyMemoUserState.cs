/*
 * Bundles an upload kind, the memo it concerns and an open isolated-storage stream into one object
 * that can be passed as a single argument.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Data.Linq.Mapping;
using System.Data.Linq;
using System.IO.IsolatedStorage;

namespace CloudNotes
{
    /// <summary>
    /// 云端上传的类型，用于使用BackgroundWorker传递上传信息
    /// </summary>
    public class BabyMemoUserState
    {
        public string uploadtype;
        public BabyMemo memo;
        public IsolatedStorageFileStream fileStream;
    }
}
