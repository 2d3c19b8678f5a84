/*
 * Keeps the main screen's view state: a data context opened from the given connection string, a
 * fixed list of two cloud-storage entries in Items, and AllBabyMemos, the memos read from the
 * database ordered by descending ID. LoadData fills both lists and then sets IsDataLoaded.
 * AddBabyMemo and DeleteBabyMemo change the data context, submit at once, and mirror the change in
 * AllBabyMemos, with new memos inserted at index 0 so the newest appears first. AllBabyMemos stays
 * null until LoadCollectionsFromDatabase runs, so adding or deleting requires loading first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CloudNotes;

namespace CloudNotes
{
    public class MainViewModel:INotifyPropertyChanged
    {
        /// <summary>
        /// Created once in the constructor and used for every query and submit, so all memos shown
        /// come from and are tracked by this one context.
        /// </summary>
        private dbDataContext DB;

        public MainViewModel(string DBConnectionString)
        {
            DB = new dbDataContext(DBConnectionString);
            //初始化Items
            this.Items = new ObservableCollection<ItemViewModel>();
        }

        /// <summary>
        /// A collection for ItemViewModel objects.
        /// </summary>
        public ObservableCollection<ItemViewModel> Items { get; private set; }

        private ObservableCollection<BabyMemo> _allBabyMemos;
        public ObservableCollection<BabyMemo> AllBabyMemos
        {
            get { return _allBabyMemos; }
            set
            {
                // Replacing the whole collection raises a change so bindings pick up the new
                // instance; it is raised even when the same instance is assigned again.
                _allBabyMemos = value;
                NotifyPropertyChanged("AllBabyMemos");
            }
        }

        
        
        /// <summary>
        /// Also commits property edits made directly on memos this context loaded, since it tracks
        /// them through their PropertyChanging events.
        /// </summary>
        public void SaveChangesToDB()
        {
            // 把DataContext中的改动提交到数据库中
            DB.SubmitChanges();
        }

        // 读取数据库中的BabyMemo到Collection
        public void LoadCollectionsFromDatabase()
        {
            // Query the database and load all BabyMemos.
            var BabyMemoInDB = from BabyMemo tb in DB.Items
                               orderby tb.ID descending
                               select tb;
            // Add BabyMemos to the main collection.
            AllBabyMemos = new ObservableCollection<BabyMemo>(BabyMemoInDB);
        }

        // 添加新的BabyMemo
        public void AddBabyMemo(BabyMemo newBabyMemo)
        {
            // 更新DataContext
            DB.Items.InsertOnSubmit(newBabyMemo);
            // 提交更改
            DB.SubmitChanges();
            // 更新就地内存
            AllBabyMemos.Insert(0,newBabyMemo);
            
        }

        // 删除Memo
        public void DeleteBabyMemo(BabyMemo babyMemo)
        {
            //更新就地内存
            AllBabyMemos.Remove(babyMemo);
            // 更新DataContext
            DB.Items.DeleteOnSubmit(babyMemo);
            // 提交更改
            DB.SubmitChanges();
            
            
        }


        public bool IsDataLoaded
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates and adds a few ItemViewModel objects into the Items collection.
        /// </summary>
        public void LoadData()
        {
            // 加载以Items定义的案例项
            this.Items.Add(new ItemViewModel() { LineOne = "SkyDrive", LineTwo = "微软云盘", LineThree = "25G默认存储，需要Live账号登录" });
            this.Items.Add(new ItemViewModel() { LineOne = "微盘", LineTwo = "新浪微盘", LineThree = "2G默认存储，需要微博账号登录" });
            
            // 加载BabyMemo数据
            LoadCollectionsFromDatabase();
            // Set only after both lists are filled; callers can check it to avoid a second
            // LoadData, which would append the two entries again.
            this.IsDataLoaded = true;
        }


        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
