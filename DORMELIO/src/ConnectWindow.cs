/*
 * The window lets the user pick a saved connection or type an address and port, and closes with
 * DialogResult true so the caller can read Address and Port. Index 0 of the combo box is always a
 * one-time entry added at load, followed by the saved entries, newest LastUsed first. Typing into
 * either box while a saved entry is shown jumps the selection to index 0, so the text-changed
 * handlers are detached whenever code fills the boxes itself. Edit mode swaps the combo box for a
 * name box, and saves go through _InputCheck and _SaveConnection, which writes the entry to its
 * file.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Text.RegularExpressions;
using IxdeNor.Setting;
using System.Collections.ObjectModel;

namespace DORMELIO
{
	/// <summary>
	/// ConnectWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class ConnectWindow : Window
	{
		/// <summary>
		/// Used as the one-time entry's port and as the direct-input default when the app settings
		/// cannot be read.
		/// </summary>
		private const int DEFAULT_PORT = 54321;

		//接続設定リスト
		private ObservableCollection<ConnectionSettingEntity> _connectionSettingEntityList = null;
		//選択されている接続設定
		private ConnectionSettingEntity _selectedConnectionSetting = null;
		//編集モード
		private bool _editMode = false;
		//編集キャンセル
		private bool _editCancel = false;
		//塗りで選択が変更された際の例外を阻止するイベントハンドラ
		TextChangedEventHandler _addressChangedEventHandler = null;
		/// <summary>
		/// Both handlers are kept in fields so the same delegates can be removed and re-added
		/// around text set by code.
		/// </summary>
		TextChangedEventHandler _portChangedEventHandler = null;
		//アドレスまたはポートが変更されている
		private bool _changedText = false;
		//直接入力のデフォルトポート
		private int _defaultPort;

		public string Address
		{
			get { return this.AddressTextBox.Text; }
		}

		public int Port
		{
			// Throws FormatException on an empty box, because the port handler lets the text stay
			// empty.
			get { return Convert.ToInt32(this.PortTextBox.Text); }
		}

		private AppSettingEntity _appSettingEntity;

		public ConnectWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// ウィンドウロード時に呼ばれます
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.Icon = AppScope.MainIcon;

			//デフォルトポート取得
			var appSetting = AppSettingEntity.Read();
			// A null result from Read falls back to 54321.
			if (appSetting != null)
			{
				this._defaultPort = appSetting.DefaultPort;
			}
			else
			{
				this._defaultPort = DEFAULT_PORT;
			}

			//AppSettingのロード
			this._appSettingEntity = AppSettingEntity.Read();
			if (this._appSettingEntity == null)
			{
				this._appSettingEntity = new AppSettingEntity();
			}

			//ConnectionSettingEntityListのロード 新しく使用した順に並べる
			this._connectionSettingEntityList = new ObservableCollection<ConnectionSettingEntity>(
				ConnectionSettingEntity.Read().OrderByDescending(tbl => tbl.LastUsed));

			// The placeholder at index 0: it has no address, and ConnectButton_Click only writes
			// entries above index 0, so it is never saved.
			ConnectionSettingEntity onetimeConnectionSetting = new ConnectionSettingEntity()
			{
				Name = Properties.Resources.oneTimeConnect,
				Port = DEFAULT_PORT,
			};

			//一時接続を追加
			if (_connectionSettingEntityList.Count == 0)
			{
				// On an empty list Add and Insert(0) give the same position, so the one-time entry
				// is at index 0 either way.
				_connectionSettingEntityList.Add(onetimeConnectionSetting);
			}
			else
			{
				_connectionSettingEntityList.Insert(0, onetimeConnectionSetting);
			}

			//ComboBoxをバインドします
			var binding = new Binding();
			binding.Source = this._connectionSettingEntityList;
			binding.Mode = BindingMode.OneWay;
			this.ConnectionComboBox.SetBinding(ItemsControl.ItemsSourceProperty, binding);
			// Preselects the most recently used saved entry if one exists. This fires
			// SelectionChanged before the handlers are attached, so that first fill takes the
			// branch that does not detach them.
			if (this.ConnectionComboBox.Items.Count > 1)
			{
				this.ConnectionComboBox.SelectedIndex = 1;
			}
			else
			{
				this.ConnectionComboBox.SelectedIndex = 0;
			}

			//アドレスポート変更監視設定
			this._addressChangedEventHandler = new TextChangedEventHandler(AddressTextBox_TextChanged);
			// Attached only after the initial selection so the text filled from it is not treated
			// as a user edit.
			this.AddressTextBox.TextChanged += this._addressChangedEventHandler;
			this._portChangedEventHandler = new TextChangedEventHandler(PortTextBox_TextChanged);
			this.PortTextBox.TextChanged += this._portChangedEventHandler;
		}

		/// <summary>
		/// ポートテキストボックスの内容が変更された
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void PortTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// An empty box is left alone so the user can clear it and type again.
			if (String.IsNullOrEmpty(this.PortTextBox.Text))
			{
				return;
			}

			//無効な文字をけす
			int setValue;
			if (!int.TryParse(this.PortTextBox.Text, out setValue))
			{
				// Strips non-digits, e.g. "80a" becomes "80". Setting Text raises this handler
				// again, and that nested call parses cleanly.
				this.PortTextBox.Text = Regex.Replace(this.PortTextBox.Text, "[^0-9]", "");
				if (!int.TryParse(this.PortTextBox.Text, out setValue))
				{
					// Reached when nothing parsable remains, e.g. "abc" becomes "", or the digits
					// overflow int, e.g. "99999999999".
					this.PortTextBox.Text = this._defaultPort.ToString();
				}
			}

			if (!this._editMode && this.ConnectionComboBox.SelectedIndex != 0)
			{
				this._changedText = true;
				// _changedText tells SelectionChanged to keep the typed port instead of resetting
				// it to the default.
				this.ConnectionComboBox.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// 接続ボタンを押すと呼ばれます
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ConnectButton_Click(object sender, RoutedEventArgs e)
		{
			// In edit mode this button is "save & connect": the edit is saved first.
			if (this._editMode && !this._SaveConnection())
			{
				// A failed check or a cancelled name prompt keeps the dialog open.
				return;
			}

			if (this.ConnectionComboBox.SelectedIndex > 0)
			{
				//アクセス日時を更新して保存
				ConnectionSettingEntity setting = this._connectionSettingEntityList[this.ConnectionComboBox.SelectedIndex];
				setting.LastUsed = DateTime.Now;
				// Only saved entries get a new LastUsed, which puts them first on the next load.
				setting.Write();
			}

			this.DialogResult = true;
		}

		private void ConnectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.ConnectionComboBox.SelectedIndex == 0)
			{
				//一時接続が選択された
				this.ConnectButton.Content = Properties.Resources.connect;
				this._selectedConnectionSetting = null;
				this.DeleteButton.IsEnabled = false;

				//デフォルトポートの設定
				if (!this._changedText || String.IsNullOrEmpty(this.PortTextBox.Text))
				{
					// Example: with a saved entry on port 8080, typing in the address box switches
					// to index 0 and keeps 8080; choosing index 0 from the list resets the port to
					// the default.
					this.PortTextBox.Text = _defaultPort.ToString();
				}
				this._changedText = false;
				this.EditButton.Content = Properties.Resources.save;

				return;
			}

			//one time connection以外の場合
			this._selectedConnectionSetting = this._connectionSettingEntityList[this.ConnectionComboBox.SelectedIndex];
			this.DeleteButton.IsEnabled = true;
			
			if(this._addressChangedEventHandler != null)
			{
				// Detached so filling the boxes from the entry does not switch the selection back
				// to index 0.
				this.AddressTextBox.TextChanged -= this._addressChangedEventHandler;
				this.PortTextBox.TextChanged -= this._portChangedEventHandler;
				this.AddressTextBox.Text = this._selectedConnectionSetting.Address;
				this.PortTextBox.Text = this._selectedConnectionSetting.Port.ToString();
				this.AddressTextBox.TextChanged += this._addressChangedEventHandler;
				this.PortTextBox.TextChanged += this._portChangedEventHandler;
			}
			else
			{
				this.AddressTextBox.Text = this._selectedConnectionSetting.Address;
				this.PortTextBox.Text = this._selectedConnectionSetting.Port.ToString();
			}
			
			this.EditButton.Content = Properties.Resources.edit;

			// "Auto connect" is shown only when the default is CLIENT and this entry's file is the
			// configured one.
			if (this._appSettingEntity.DefaultConnection == DEFAULT_CONNECTION.CLIENT
			  && this._appSettingEntity.ConnectionFileName == this._selectedConnectionSetting.FileName)
			{
				// Shown only when the default connection is CLIENT and this entry's file is the
				// configured one.
				this.ConnectButton.Content = Properties.Resources.autoConnect;
			}
			else
			{
				this.ConnectButton.Content = Properties.Resources.connect;
			}
		}

		/// <summary>
		/// 閉じる/キャンセルボタンを押すと呼ばれます
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			// In edit mode this makes the following Closing cancel itself and leave edit mode.
			this._editCancel = this._editMode;
		}

		/// <summary>
		/// 編集ボタンを押すと呼ばれます
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void EditButton_Click(object sender, RoutedEventArgs e)
		{
			//一時接続が選択中の場合は保存する
			if (this.ConnectionComboBox.SelectedIndex == 0)
			{
				// With the one-time entry selected, _selectedConnectionSetting is null, so this
				// creates a new saved entry.
				this._SaveConnection();
				return;
			}

			//編集/保存切り替え
			if (this._editMode)
			{
				if (this._SaveConnection())
				{
					int selectedIndex = this.ConnectionComboBox.SelectedIndex;
					// Selecting 0 clears _selectedConnectionSetting. Removing and reinserting the
					// same entity makes the ObservableCollection raise remove and add
					// notifications, so the combo box redraws it with its new name. Reselecting
					// then restores the selection and the boxes.
					this.ConnectionComboBox.SelectedIndex = 0;
					ConnectionSettingEntity entity = this._connectionSettingEntityList[selectedIndex];
					this._connectionSettingEntityList.RemoveAt(selectedIndex);
					this._connectionSettingEntityList.Insert(selectedIndex, entity);
					this.ConnectionComboBox.SelectedIndex = selectedIndex;

					this._EditMode(false);
				}
			}
			else
			{
				this._EditMode(true);
			}
		}

		/// <summary>
		/// 削除ボタンを押すと呼ばれます
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DeleteButton_Click(object sender, RoutedEventArgs e)
		{
			//削除確認
			if (MessageBox.Show(Properties.Resources.deleteConnectionSettingMsg,
				Properties.Resources.confirmation, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
			{
				return;
			}

			// The index must be found before selecting 0, because that selection sets
			// _selectedConnectionSetting to null.
			int index = this._connectionSettingEntityList.IndexOf(this._selectedConnectionSetting);
			this.ConnectionComboBox.SelectedIndex = 0;
			this._connectionSettingEntityList[index].Delete();
			this._connectionSettingEntityList.RemoveAt(index);
		}

		/// <summary>
		/// ウィンドウが閉じられる前に呼ばれます
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (this._editCancel)
			{
				// Cancelling keeps the window open and only leaves edit mode.
				e.Cancel = true;
				this._EditMode(false);
			}

			this._editCancel = false;
		}

		/// <summary>
		/// 接続保存
		/// </summary>
		/// <returns></returns>
		private bool _SaveConnection()
		{
			//入力チェック
			if (!this._InputCheck())
			{
				return false;
			}

			// Null means the one-time entry is selected, so a new entry is created.
			if (this._selectedConnectionSetting == null)
			{
				//新規登録

				//名前入力ウィンドウ
				NameInputWindow nameInputWindow = new NameInputWindow();
				// The prompt is prefilled with the address, and null means the user cancelled.
				string name = nameInputWindow.Show(this.AddressTextBox.Text);

				//キャンセル
				if (name == null)
				{
					return false;
				}

				//Entity変更
				this._selectedConnectionSetting = new ConnectionSettingEntity()
				{
					Name = name,
					Address = this.AddressTextBox.Text,
					Port = int.Parse(this.PortTextBox.Text),
					LastUsed = DateTime.Now,
					FileName = ConnectionSettingEntity.CreateFileName()
				};

				//ファイル保存
				this._selectedConnectionSetting.Write();

				//一覧に追加
				this._connectionSettingEntityList.Add(this._selectedConnectionSetting);

				// The new entry is appended at the end. Selecting it fires SelectionChanged, which
				// shows the stored address and port and offers Edit.
				int index = this._connectionSettingEntityList.IndexOf(this._selectedConnectionSetting);
				this.ConnectionComboBox.SelectedIndex = index;
			}
			else
			{
				//更新
				this._selectedConnectionSetting.Name = this.NameTextBox.Text;
				this._selectedConnectionSetting.Address = this.AddressTextBox.Text;
				this._selectedConnectionSetting.Port = int.Parse(this.PortTextBox.Text);
				this._selectedConnectionSetting.Write();
			}
			return true;
		}
		/// <summary>
		/// アドレスポート入力チェック
		/// </summary>
		/// <returns></returns>
		private bool _InputCheck()
		{
			// Trim rejects whitespace-only input, but the stored address keeps the text as typed.
			if (String.IsNullOrEmpty(this.AddressTextBox.Text.Trim()))
			{
				MessageBox.Show(String.Format(Properties.Resources.emptyInputMsg, Properties.Resources.address),
					Properties.Resources.error, MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			if (String.IsNullOrEmpty(this.PortTextBox.Text.Trim()))
			{
				MessageBox.Show(String.Format(Properties.Resources.emptyInputMsg, Properties.Resources.port),
					Properties.Resources.error, MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			//検証
			int port = int.Parse(this.PortTextBox.Text);
			// Keeps the port in the TCP range, e.g. 0 or 70000 is rejected.
			if (port < 1 || port > 65535)
			{
				MessageBox.Show(String.Format(Properties.Resources.invalidInputMsg, Properties.Resources.port),
					Properties.Resources.error, MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			return true;
		}

		/// <summary>
		/// 編集モードの変更
		/// </summary>
		/// <param name="iOn">trueでon ほかはoff</param>
		private void _EditMode(bool iOn)
		{
			this._editMode = iOn;
			// Clears any pending close cancel whenever the mode changes.
			this._editCancel = false;
			if (iOn)
			{
				//edit mode on
				this.NameTextBox.Text = this._connectionSettingEntityList[this.ConnectionComboBox.SelectedIndex].Name;
				this.ConnectionComboBox.Visibility = Visibility.Hidden;
				this.DeleteButton.Visibility = Visibility.Hidden;
				this.NameTextBox.Visibility = Visibility.Visible;
				this.NameTextBox.Focus();
				this.NameTextBox.SelectAll();
				this.ConnectButton.Content = Properties.Resources.save + " & " + Properties.Resources.connect;
				this.EditButton.Content = Properties.Resources.save;
			}
			else
			{
				//edit mode off
				this.ConnectionComboBox.Visibility = Visibility.Visible;
				this.DeleteButton.Visibility = Visibility.Visible;
				this.NameTextBox.Visibility = Visibility.Hidden;
				this.NameTextBox.Text = String.Empty;
				this.ConnectButton.Content = Properties.Resources.connect;
				
				// The one-time entry offers Save, because saving it creates a new entry.
				if (this.ConnectionComboBox.SelectedIndex == 0)
				{
					this.EditButton.Content = Properties.Resources.save;
				}
				else
				{
					this.EditButton.Content = Properties.Resources.edit;
				}

				//再編集のために前に戻す
				// As in SelectionChanged, the handlers are detached so the restore is not read as a
				// user edit that jumps to the one-time entry.
				if (this._selectedConnectionSetting != null)
				{
					this.AddressTextBox.TextChanged -= this._addressChangedEventHandler;
					this.PortTextBox.TextChanged -= this._portChangedEventHandler;
					this.AddressTextBox.Text = this._selectedConnectionSetting.Address;
					this.PortTextBox.Text = this._selectedConnectionSetting.Port.ToString();
					this.AddressTextBox.TextChanged += this._addressChangedEventHandler;
					this.PortTextBox.TextChanged += this._portChangedEventHandler;
				}
			}
		}

		/// <summary>
		/// アドレステキストボックスの内容が変更された
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void AddressTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Mirrors the port handler: outside edit mode, typing over a saved entry moves to the
			// one-time entry and keeps the typed text.
			if (!this._editMode && this.ConnectionComboBox.SelectedIndex != 0)
			{
				this._changedText = true;
				this.ConnectionComboBox.SelectedIndex = 0;
			}
		}
	}
}
