/*
 * Edits one text memo, or creates a new one when the page is opened without a selectedItem index.
 * OnNavigatedTo decides between the two modes, and save, back and delete all act on that choice: a
 * new memo is added through App.ViewModel, while an existing one is changed in place and then
 * saved to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;


namespace CloudNotes
{
    public partial class textmemo : PhoneApplicationPage
    {
        // The selected item.
        private string selectedItem;
        /// <summary>
        /// Memo found by the list index in the query string; it stays null for a new memo until it
        /// is saved.
        /// </summary>
        private BabyMemo memo;
        /// <summary>
        /// Set only when no index is passed; otherwise it keeps its default of false.
        /// </summary>
        private Boolean newitem;
        /// <summary>
        /// Set by any text change, so going back asks whether to save.
        /// </summary>
        private Boolean ischanged;
        // Constructor
        public textmemo()
        {
            InitializeComponent();
        }
        // When page is navigated to load the text of the selected item in list.
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            IDictionary<string, string> queryString = NavigationContext.QueryString;
            if (queryString.ContainsKey("selectedItem"))
            {
                selectedItem = queryString["selectedItem"];
                // The index is the list position from MainPage, parsed and used to look the memo
                // up in AllBabyMemos.
                memo = App.ViewModel.AllBabyMemos.ElementAt(Int32.Parse(selectedItem));

                if (memo.content != null)
                { 
                    this.TextBox.Text = memo.content;
                }
            }
            else 
            {
                newitem=true;
            }
        }


        private void saveIconButton_Click(object sender, EventArgs e)
        {
            // A new memo is added with its type, text and current time; an existing memo is
            // changed in place and the database changes are then saved.
            if (newitem)
            {
                DateTime now = new DateTime();
                now = DateTime.Now;
                String me_time = now.ToString("yyyyMMdd_HHmmss");//时间命名内容
                memo = new BabyMemo()
                {
                    memotype = "t",
                    content = this.TextBox.Text,
                    memotime =now
                };
                App.ViewModel.AddBabyMemo(memo);
                
            }
            else
            {
                memo.content = this.TextBox.Text;
                App.ViewModel.SaveChangesToDB();
            }
            this.NavigationService.GoBack();
        }

        private void gobackIconButton_Click(object sender, EventArgs e)
        {
            // Without any text change the page goes back at once; with a change, OK saves the text
            // in the same way as the save button does.
            if (ischanged)
            {
                MessageBoxResult msbr = MessageBox.Show("是否要保存修改的内容？", "信息提示", MessageBoxButton.OKCancel);
                if (msbr.Equals(MessageBoxResult.OK))
                {
                    if (newitem)
                    {
                        memo = new BabyMemo()
                        {
                            memotype = "t",
                            content = this.TextBox.Text,
                            memotime = DateTime.Now
                        };
                        App.ViewModel.AddBabyMemo(memo);
                    }
                    else
                    {
                        memo.content = this.TextBox.Text;
                        App.ViewModel.SaveChangesToDB();
                    }
                }
            }
            this.NavigationService.GoBack();
        }

        private void deleteMenuItem_Click(object sender, EventArgs e)
        {
            MessageBoxResult msbr = MessageBox.Show("确定删除此项的所有内容吗，包括图片、录音、文字？", "信息提示", MessageBoxButton.OKCancel);
            // A new memo has nothing stored yet, so OK deletes only an existing one; the page goes
            // back whatever the answer.
            if (msbr.Equals(MessageBoxResult.OK) && !newitem)
            {
                App.ViewModel.DeleteBabyMemo(memo);
            }
            this.NavigationService.GoBack();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ischanged=true;
        }
    }
}
