using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
//使用上面引用的音频捕捉库
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;
using Microsoft.Phone.Tasks;


namespace CloudNotes
{
    public partial class voicememo : PhoneApplicationPage
    {
        private SoundEffect _effect;//用来存储录制下来的声音波形
        private MicrophoneRecorder _recorder;//录音类
        DispatcherTimer _microphoneTimer = new DispatcherTimer();//计时器
        private string selectedItem;
        private BabyMemo memo;

        // Constructor
        public voicememo()
        {
            InitializeComponent();

            _microphoneTimer = new DispatcherTimer();//初始化计时器
            // Ticks once a second; the label shows the recorder's Seconds part, so it wraps back
            // to 0 after 59.
            _microphoneTimer.Interval = TimeSpan.FromSeconds(1);//1妙1次
            _microphoneTimer.Tick += (o, arg) => this.UpdateTimer();

            _recorder = new MicrophoneRecorder();
            // _effect is set only when the recorder raises StreamReady, not as soon as Stop is
            // called.
            _recorder.StreamReady += (o, s) => this.RegisterRecording(s);
           
        }
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            IDictionary<string, string> queryString = NavigationContext.QueryString;
            if (queryString.ContainsKey("selectedItem"))
            {
                selectedItem = queryString["selectedItem"];
                memo = App.ViewModel.AllBabyMemos.ElementAt(Int32.Parse(selectedItem));
                this.btnSave.Visibility = Visibility.Collapsed;
                this.btnRecord.Visibility = Visibility.Collapsed;
                if (memo.sound != null)
                {
                    btnPlay.Visibility = Visibility.Visible;
                }
                // When a saved memo is opened, it plays the last sound decoded this session,
                // App.recorder, and not the file stored in memo.sound.
                if (App.recorder != null)
                {
                    _effect = App.recorder;
                }

            }
            else
            {
                if (App.recorder != null)
                {
                    _effect = App.recorder;
                }
            }
        }

        private void RegisterRecording(Stream soundStream)
        {
            this._effect = EffectDecoderHelpers.DecodeSoundEffect(soundStream);
            // Kept on App so the recording is still available after this page is left and opened
            // again.
            App.recorder = _effect;
        }
        //录音按钮，+计时器
        private void record_Click(object sender, RoutedEventArgs e)
        {
            _recorder.Start();
            this._microphoneTimer.Start();
            //状态控制
            btnRecord.Visibility = Visibility.Collapsed;
            btnPlay.Visibility = Visibility.Collapsed;
            btnSave.Visibility = Visibility.Visible;
        }
        //保存按钮，+计时器停掉
        private void save_Click(object sender, RoutedEventArgs e)
        {
            // Saving reads _effect right after Stop; if StreamReady has not fired yet, this is the
            // previous recording, or null on the first one.
            _recorder.Stop();
            this._microphoneTimer.Stop();
            btnRecord.Visibility = Visibility.Collapsed;
            btnPlay.Visibility = Visibility.Visible;
            btnSave.Visibility = Visibility.Collapsed;


            DateTime now = new DateTime();
            IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication();

            now = DateTime.Now;
            // Names go down to the second, so two saves in the same second share a file name and
            // the second overwrites the first.
            String soundname = now.ToString("yyyyMMdd_HHmmss")+".wav";
            String sound = "sound\\" + soundname;
            //写这个物理文件，通过这个文件进行播放，因此在存储之前钩子av_stream，读回来就行
            using (IsolatedStorageFileStream file = isf.CreateFile(sound))
            {
                _effect.SaveToStream(file);
            }
                memo = new BabyMemo()
                {
                    memotype = "s",
                    sound = sound,
                    soundname = soundname,
                    content=tbContent.Text,
                    memotime = now
                };
                // Each press of Save adds a new memo; an opened memo is never updated here, and
                // the save button is hidden for it.
                App.ViewModel.AddBabyMemo(memo);
        }

        //播放按钮
        private void play_Click(object sender, RoutedEventArgs e)
        {
            // _effect is null when nothing has been recorded or decoded yet this session.
            _effect.Play();
        }
        //返回按钮
         private void goback_Click(object sender, EventArgs e)
         {
             NavigationService.GoBack();
         }
        //删除按钮
         private void delMenuItem_Click(object sender, EventArgs e)
         {

             MessageBoxResult msbr = MessageBox.Show("确定删除此项的所有内容吗，包括图片、录音、文字？", "信息提示", MessageBoxButton.OKCancel);
             // On a new recording memo is null until Save is pressed, so it is the null memo that
             // is passed to delete.
             if (msbr.Equals(MessageBoxResult.OK))
             {
                 App.ViewModel.DeleteBabyMemo(memo);

             }
             NavigationService.GoBack();
         }
            
        //计时
        private void UpdateTimer()
        {
            this.lblLength.Content = this._recorder.Elapsed.Seconds + "\"";
        }
    }
}
