/*
 * Shows asset records as a horizontal row of white columns, each with five stacked cells for asset
 * class, XSP, material, condition and defects, beside a strip of left labels, and drives map
 * filtering from them. A TabularCellData source raises DataUpdated, which rebuilds every column
 * through AddNewTabularGrids. Tapping a column highlights its texts and stores them in
 * tabularCellModel. The Isolate button needs that model: it asks through a dialog which feature
 * types to keep, writes the choice to the filter file via SelteTia, and zooms the map. The other
 * buttons call the MapControllerV2 given to the constructor, or reset the filter to All.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using SolvaLin.Droid.Class;
using SelteTia;
using System.Threading.Tasks;
using System.IO;
using Rebex.Net;

namespace SolvaLin.Droid
{
    public class TabulaDisplay : Fragment
    {
        #region Variables
        /// <summary>
        /// Screen height passed to the constructor; OnCreateView derives the panel height from it.
        /// </summary>
        private int heightPixels;
        private int widthPixels;
        private LinearLayout ContentsTab;
        /// <summary>
        /// Holds heightPixels / 3, which OnCreateView uses as the panel's height rather than a
        /// width; ColWidth exposes the same value.
        /// </summary>
        private int colWidth;
        private int colHeight;
        View view;
        private LinearLayout TabMainLeft;
        /// <summary>
        /// Left label cells; AddNewTabularGrids resizes each one to a fifth of the panel height so
        /// they line up with the cells of every column.
        /// </summary>
        LinearLayout Condition, XRP, Material, BlankLeft, Defects;

        /// <summary>
        /// The column tapped last, kept so its texts can be set back to black when another column
        /// is tapped.
        /// </summary>
        LinearLayout _PrevSelectedWrapper;
        /// <summary>
        /// Texts of the selected column; it stays null until a column is tapped, and
        /// BtnIsolate_Click does nothing while it is null.
        /// </summary>
        TabularModel tabularCellModel;

        /// <summary>
        /// Raised on every global layout pass of the inflated view, not only on the first one.
        /// </summary>
        public event EventHandler FragmentViewStateChange;

        /// <summary>
        /// One record's display values, copied from the event data before its column is built.
        /// </summary>
        private class ReqiredData
        {
            public string AssetClass { get; set; }
            public string XSP { get; set; }
            public string Condition { get; set; }
            public string Defects { get; set; }
            public string Material { get; set; }
        }

        MapControllerV2 mapController;
        /// <summary>
        /// Set by the first AddNewTabularGrids call and then reused for every created view and for
        /// the filter dialog.
        /// </summary>
        private Context context;
        #endregion

        #region Behaviors
        private static void HandleEventHandler(object sender, DialogMultiChoiceClickEventArgs e)
        {

        }
        public int ColWidth
        {
            get { return colWidth; }
        }
        #endregion
        /// <summary>
        /// Subscribing here means the columns are rebuilt each time TCD raises DataUpdated, for as
        /// long as this fragment is referenced by it.
        /// </summary>
        public TabulaDisplay(int widthPixels, int heightPixels, TabularCellData TCD, MapControllerV2 mapController)
        {
            this.heightPixels = heightPixels;
            this.widthPixels = widthPixels;
            
            TCD.DataUpdated += TCD_DataUpdated;

            this.mapController = mapController;
        }

        /// <summary>
        /// This constructor leaves both sizes at zero, mapController null and no data subscription.
        /// </summary>
        public TabulaDisplay()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Example: a heightPixels of 1500 gives 500, which becomes the view height;
            // AddNewTabularGrids later splits that into five rows of 100.
            colWidth = heightPixels / 3;
            view = inflater.Inflate(Resource.Layout.TabularWrap, container, false);
            ContentsTab = view.FindViewById<LinearLayout>(Resource.Id.llTabularWrapper);
            TabMainLeft = view.FindViewById<LinearLayout>(Resource.Id.MainLeft);

            view.FindViewById<LinearLayout>(Resource.Id.TabBorderLeft).SetBackgroundColor(Color.Gray);
            view.FindViewById<LinearLayout>(Resource.Id.TabBorderTop).SetBackgroundColor(Color.Gray);
            view.FindViewById<LinearLayout>(Resource.Id.TabBorderBottom).SetBackgroundColor(Color.Gray);

            TabMainLeft.SetBackgroundColor(Color.Gray);

            Console.WriteLine(TabMainLeft.Height);

            // This has to happen before AddNewTabularGrids runs, because that method reads this
            // height back to size each row.
            view.LayoutParameters.Height = colWidth;

            BlankLeft = view.FindViewById<LinearLayout>(Resource.Id.BlankLeft);
            Condition = view.FindViewById<LinearLayout>(Resource.Id.ConditionLeft);
            XRP = view.FindViewById<LinearLayout>(Resource.Id.XRPLeft);
            Material = view.FindViewById<LinearLayout>(Resource.Id.MaterialLeft);
            Defects = view.FindViewById<LinearLayout>(Resource.Id.DefectsLeft);

            view.FindViewById<Button>(Resource.Id.btnIsolate).Click += BtnIsolate_Click;
            view.FindViewById<Button>(Resource.Id.btnRefresh).Click += BtnRefresh_Click;
            view.FindViewById<Button>(Resource.Id.btnDisplayAll).Click += btnShowAll_CLick;
            view.FindViewById<Button>(Resource.Id.btnDisplayFiltered).Click += btnShowFilterList_Click;
            // Fires on every layout change, so listeners of FragmentViewStateChange can react to
            // size changes of the panel.
            view.ViewTreeObserver.GlobalLayout += ViewTreeObserver_GlobalLayout;
            return view;
        }

        private void ViewTreeObserver_GlobalLayout(object sender, EventArgs e)
        {
            FragmentViewStateChange?.Invoke(this, EventArgs.Empty);
        }

        private void btnShowFilterList_Click(object sender, EventArgs e)
        {
            mapController.FilterFeatures();
        }

        private void btnShowAll_CLick(object sender, EventArgs e)
        {
            // Does the same as TabularFilter("All"): the existing filter file is deleted before
            // "All" is written.
            File.Delete(SelteTia.SelteTia.GetFilterFile());
            SelteTia.SelteTia.WriteFilterFile("All");

            mapController.MapZoom(1);
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            mapController.UpdateTabularView();
        }

        private async void BtnIsolate_Click(object sender, EventArgs e)
        {
            if ( tabularCellModel == null )
                return;

            // Awaits the dialog's button choice without blocking the UI thread.
            string filters = await DisplayFilter();

            if (filters != "Cancel")
            {
                TabularFilter(filters);

            }
            // The map is zoomed whether the dialog was confirmed or cancelled.
            mapController.MapZoom(1);

        }

        private Task<string> DisplayFilter()
        {
            // The dialog's button callbacks complete this source, turning the dialog into an
            // awaitable string result.
            var tcs = new TaskCompletionSource<string>();

            // Uses the context captured from the first data event; it must be an Activity for the
            // RunOnUiThread cast below, and it is set whenever a column exists to be tapped.
            var alert = new AlertDialog.Builder(context);
            string title = "Isolate Feature Types";

            string sResult = "Cancel";

            alert.SetTitle(title);
            // Only Okay or Cancel closes it, so the awaited task always completes.
            alert.SetCancelable(false);

            // If no item is picked, choice stays -1, and Okay then returns "Cancel" as sResult
            // starts, so the filter is left as it was.
            int choice = -1;

            // The positions of these items match the choice values 0 to 3 handled in the Okay
            // callback.
            string[] arr = new string[] {   tabularCellModel.Class + " Assets",
                                            tabularCellModel.Class + " Conditions",
                                            tabularCellModel.Class + " Defects",
                                            "All related " + tabularCellModel.Class + "'s"
                                        };

            alert.SetSingleChoiceItems(arr.ToArray(), -1, (sender, e) =>
            {
                choice = e.Which;
            });

            alert.SetPositiveButton("Okay", (s, e) =>
            {
                if (choice == 0)
                {
                    sResult = tabularCellModel.Class;
                }
                else if (choice == 1)
                {
                    sResult = tabularCellModel.Class + "_Condition";
                }
                else if (choice == 2)
                {
                    sResult = tabularCellModel.Class + "_Defect";
                }
                else if (choice == 3)
                {
                    // Example: with Class "Pole" this gives "Pole,Pole_Condition,Pole_Defect".
                    sResult = tabularCellModel.Class + "," + tabularCellModel.Class + "_Condition" + "," + tabularCellModel.Class + "_Defect";
                }
                tcs.SetResult(sResult);
            });

            alert.SetNegativeButton("Cancel", (s, e) =>
            {
                sResult = "Cancel";
                tcs.SetResult(sResult);
                alert.Dispose();

            });

            ((Activity)context).RunOnUiThread(() => {
                alert.Show();
            });

            return tcs.Task;
        }

        public void TabularFilter(string filter)
        {

            // With "All" the existing filter file is deleted before writing; any other value is
            // written without deleting first.
            if (filter == "All")
            {
                File.Delete(SelteTia.SelteTia.GetFilterFile());
                SelteTia.SelteTia.WriteFilterFile(filter);
            }
            else
            {
                SelteTia.SelteTia.WriteFilterFile(filter);
            }
        }

        private LinearLayout AddNewTabularGrids(View v, int width, int containerHeight, ReqiredData Data, Context context)
        {
            // Only the first context is kept, so later calls with a different context keep using
            // the first one.
            if (this.context == null)
                this.context = context;

            // Example: a view height of 500 gives 100 px per row, shared by the left labels and
            // the column cells.
            int SingleHeight = view.LayoutParameters.Height / 5;

            BlankLeft.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, SingleHeight);
            this.Condition.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, SingleHeight);
            this.XRP.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, SingleHeight);
            this.Material.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, SingleHeight);
            Defects.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, SingleHeight);

            Console.WriteLine(TabMainLeft.Height);
            LinearLayout CollumContainer = new LinearLayout(this.context);

            LinearLayout.LayoutParams llp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.MatchParent);
            CollumContainer.Orientation = Orientation.Vertical;
            CollumContainer.LayoutParameters = llp;
            CollumContainer.SetBackgroundColor(Color.White);

            // One dp in pixels; used as the thickness of each border line and, times 25, as the
            // left margin of each cell.
            int DP = SelteTia.SelteTia.dpToPx(1f, this.context);

            LinearLayout asstClass = new LinearLayout(this.context);
            // This params object is shared by all five cells of the column, so each gets height
            // SingleHeight and a 25 dp left margin.
            LinearLayout.LayoutParams AsstClassLP = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, SingleHeight);
            AsstClassLP.SetMargins(DP * 25, 0, 0, 0);
            asstClass.LayoutParameters = AsstClassLP;
            asstClass.SetBackgroundColor(Color.White);

            LinearLayout borderOne = new LinearLayout(this.context);
            LinearLayout.LayoutParams borderOneLP = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, DP);
            borderOne.LayoutParameters = borderOneLP;
            borderOne.SetBackgroundColor(Color.Gray);

            LinearLayout borderFive = new LinearLayout(this.context);
            LinearLayout.LayoutParams borderFiveLP = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, DP);
            borderFive.LayoutParameters = borderFiveLP;
            borderFive.SetBackgroundColor(Color.Gray);

            LinearLayout borderTwo = new LinearLayout(this.context);
            LinearLayout.LayoutParams borderTwoLP = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, DP);
            borderTwo.LayoutParameters = borderTwoLP;
            borderTwo.SetBackgroundColor(Color.Gray);

            LinearLayout borderThree = new LinearLayout(this.context);
            LinearLayout.LayoutParams borderThreeLP = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, DP);
            borderThree.LayoutParameters = borderThreeLP;
            borderThree.SetBackgroundColor(Color.Gray);

            TextView Class = new TextView(this.context);

            Class.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
            Class.SetTextColor(Color.Black);
            Class.Gravity = GravityFlags.CenterVertical;
            Class.TextSize = 12;
            Class.Text = Data.AssetClass;
            asstClass.AddView(Class);

            LinearLayout XSP = new LinearLayout(this.context);
            XSP.LayoutParameters = AsstClassLP;
            XSP.SetBackgroundColor(Color.White);

            TextView XRP = new TextView(this.context);
            XRP.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
            XRP.SetTextColor(Color.Black);
            XRP.Gravity = GravityFlags.CenterVertical;
            XRP.TextSize = 12;
            XRP.Text = Data.XSP;
            XSP.AddView(XRP);

            LinearLayout Material = new LinearLayout(this.context);
            Material.LayoutParameters = AsstClassLP;
            Material.SetBackgroundColor(Color.White);

            TextView mat = new TextView(this.context);
            mat.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
            mat.SetTextColor(Color.Black);
            mat.Gravity = GravityFlags.CenterVertical;
            mat.TextSize = 12;
            mat.Text = Data.Material;
            Material.AddView(mat);

            LinearLayout Condition = new LinearLayout(this.context);
            Condition.SetBackgroundColor(Color.White);
            Condition.LayoutParameters = AsstClassLP;

            TextView Cond = new TextView(this.context);
            Cond.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
            Cond.Gravity = GravityFlags.CenterVertical;
            Cond.SetTextColor(Color.Black);
            Cond.TextSize = 12;
            Cond.Text = Data.Condition;
            Condition.AddView(Cond);

            LinearLayout Defect = new LinearLayout(this.context);
            Defect.SetBackgroundColor(Color.White);
            Defect.LayoutParameters = AsstClassLP;

            // Only the defects text is wrapped in a ScrollView, so a long defect list scrolls
            // inside a cell of fixed height.
            var scroll = new ScrollView(this.context);
            scroll.FillViewport = true;
            scroll.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);

            TextView Dfct = new TextView(this.context);
            Dfct.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
            Dfct.Gravity = GravityFlags.CenterVertical;
            Dfct.SetTextColor(Color.Black);
            Dfct.TextSize = 12;
            Dfct.Text = Data.Defects;
            scroll.AddView(Dfct);

            Defect.AddView(scroll);

            // Child order is fixed: cells at indices 0, 2, 4, 6 and 8 with one-dp borders between
            // them; CollumContainer_Click relies on these indices, and index 8 is the ScrollView
            // cell.
            CollumContainer.AddView(asstClass);

            CollumContainer.AddView(borderOne);
            CollumContainer.AddView(XSP);
            CollumContainer.AddView(borderTwo);
            CollumContainer.AddView(Material);
            CollumContainer.AddView(borderThree);
            CollumContainer.AddView(Condition);
            CollumContainer.AddView(borderFive);
            CollumContainer.AddView(Defect);

            CollumContainer.Click += CollumContainer_Click;

            return CollumContainer;
        }

        private void TCD_DataUpdated(object sender, TabularDataEventArgs e)
        {
            // Each update replaces all columns, so the columns and texts from earlier data are
            // removed first.
            ContentsTab.RemoveAllViews();

            foreach (var item in e.Data)
            {
                ReqiredData data = new ReqiredData();
                data.AssetClass = item.Class;
                data.XSP = item.XSP;
                data.Condition = item.Condition;
                data.Material = item.Material;

                // Splitting and re-joining with commas, then trimming, only removes leading and
                // trailing commas: ",a,b," becomes "a,b".
                string[] DF = item.Defects.Split(',');
                string di = "";
                foreach (var dfItem in DF)
                {
                    di += dfItem + ",";
                }
                data.Defects = di.Trim(',');

                // Passes the event's Context, which AddNewTabularGrids stores on its first call.
                ContentsTab.AddView(AddNewTabularGrids(this.View, widthPixels, heightPixels, data, e.Context));
            }
        }

        private void CollumContainer_Click(object sender, EventArgs e)
        {
            LinearLayout LLContainer = (LinearLayout)sender;

            int Vgroup = LLContainer.ChildCount;

            LinearLayout LLItem;
            TextView tv;

            // A fresh model is built on each tap, so values from the previous selection never
            // carry over.
            tabularCellModel = new TabularModel();

            for (int i = 0; i < Vgroup; i++)
            {
                TextView Deselection = null;
                LLItem = (LinearLayout)LLContainer.GetChildAt(i);

                TextView Selection = null;

                // Border rows at odd indices have no children, so Selection is null for them; the
                // switch below only handles the even indices.
                if (i != 8)
                {
                    Selection = (TextView)LLItem.GetChildAt(0);
                }
                else
                {
                    Selection = (TextView)((ScrollView)LLItem.GetChildAt(0)).GetChildAt(0);
                }
              



                // Only when a different column was selected before is the cell at the same index
                // in that column looked up, so its text can be reset to black; tapping the same
                // column again leaves it orange.
                if (_PrevSelectedWrapper != LLContainer && _PrevSelectedWrapper != null)
                {
                    if (i != 8)
                    {
                        Deselection = (TextView)((LinearLayout)_PrevSelectedWrapper.GetChildAt(i)).GetChildAt(0);
                    }
                    else
                    {
                        Deselection = (TextView)((ScrollView)((LinearLayout)_PrevSelectedWrapper.GetChildAt(i)).GetChildAt(0)).GetChildAt(0);
                    }
                }

                // Each cell's text turns orange and is copied into the model field for that row,
                // while the previous column's matching cell turns black.
                switch (i)
                {
                    case 0:
                        Selection.SetTextColor(Color.Orange);
                        tabularCellModel.Class = Selection.Text;

                        if (Deselection != null)
                            Deselection.SetTextColor(Color.Black);

                        break;
                    case 2:

                        Selection.SetTextColor(Color.Orange);
                        tabularCellModel.XSP = Selection.Text;

                        if (Deselection != null)
                            Deselection.SetTextColor(Color.Black);

                        break;
                    case 4:
                        Selection.SetTextColor(Color.Orange);
                        tabularCellModel.Material = Selection.Text;

                        if (Deselection != null)
                            Deselection.SetTextColor(Color.Black);

                        break;
                    case 6:
                        Selection.SetTextColor(Color.Orange);
                        tabularCellModel.Condition = Selection.Text;

                        if (Deselection != null)
                            Deselection.SetTextColor(Color.Black);

                        break;
                    case 8:
                        Selection.SetTextColor(Color.Orange);
                        tabularCellModel.Defects = Selection.Text;

                        if (Deselection != null)
                            Deselection.SetTextColor(Color.Black);

                        break;
                }
            }


            // Stored after the loop so the next tap can find and reset this column's texts.
            _PrevSelectedWrapper = LLContainer;
        }

    }
}
