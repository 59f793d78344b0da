/*
 * Keeps an OxyPlot chart of streamed device status readings: one PlotModel with a bottom X axis
 * and two Y axes, the left one for pulse width and speeds and the right one for the other
 * quantities. The constructor builds the fixed series and axes. Records arrive through
 * AddRecordItemsData, one point per fixed series, or through AddSeriesData for a series found by
 * title. Both stamp points with the shared index counter, trim old points against DataLengthLimit
 * and pan the X axis so the newest data stays in view. Clear, ResetXAxes and ResetIndex rewind or
 * refit that window, while the SetSeriesVisiable overloads and the AddSeries and RemoveSeries
 * methods change which series are shown, using the series title as its identity.
 */
using Link.ViewModel;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System.Collections.Generic;
using System.Linq;

namespace PlotViewModel
{
    public class PlotView
    {
        /// <summary>
        /// Bit flags for SetSeriesVisiable(int), one bit per fixed series from bit 0 (MASK_PPM) to
        /// bit 8 (MASK_VS). For example, a mask of 0x07 leaves only the pulse-width line and both
        /// speed lines visible.
        /// </summary>
        public enum MASK
        {
            MASK_PPM = (0x01 << 0),
            MASK_TARGET_RPM = (0x01 << 1),
            MASK_CURRENT_RPM = (0x01 << 2),
            MASK_VOLTAGE = (0x01 << 3),
            MASK_CURRENT = (0x01 << 4),
            MASK_TMOS = (0x01 << 5),
            MASK_TCAP = (0x01 << 6),
            MASK_PHASE_CURRENT = (0x01 << 7),
            MASK_VS = (0x01 << 8),
        };

        /// <summary>
        /// Next X value to assign. Every appended point, whether fixed or added by title, takes the
        /// current value and advances it by one, so all series share one X scale. Clear sets it to
        /// zero and ResetIndex sets it directly.
        /// </summary>
        private int index;

        List<LineSeries> DynamicLineSeries;

        /// <summary>
        /// Each series binds to a Y axis through YAxisKey: pulse width and both speeds go to S1Y1
        /// on the left, and the rest go to S1Y2 on the right. In the tracker strings, {0} is the
        /// series title, {2} the X value and {4} the Y value.
        /// </summary>
        private LineSeries Line_PPM;
        private LineSeries Line_TargetSpeed;
        private LineSeries Line_CurrentSpeed;
        private LineSeries Line_Voltage;
        private LineSeries Line_Current;
        private LineSeries Line_TMos;
        private LineSeries Line_TCap;
        private LineSeries Line_Vs;
        private LineSeries Line_PhaseCurrent;
        private LineSeries Line_Acc;
        private LineSeries Line_PPMError;
        private LineSeries Line_CommError;

        /// <summary>
        /// Number of points a series may hold before its oldest points are dropped, and also the
        /// width of the default X window. The constructor sets it to 1000.
        /// </summary>
        private uint DataLengthLimit { get; set; }

        /// <summary>
        /// Becomes true once AddRecordItemsData has run and false again after Clear. The class
        /// itself only records this flag.
        /// </summary>
        public bool IsDrawing { get; private set; }

        #region DeviceStatus1
        public PlotModel DeviceStatus1 { get; set; }

        private LinearAxis Status1_Axis_X;
        private LinearAxis Status1_Axis_Y1;
        private LinearAxis Status1_Axis_Y2;

        /// <summary>
        /// Each of these six properties reads the axis ActualMaximum or ActualMinimum, which is the
        /// range currently shown after any zoom or pan. Each setter instead writes the configured
        /// Maximum or Minimum and then invalidates the plot with a data update, so setting one
        /// redraws the chart.
        /// </summary>
        public double S1Y1_ActualMaximum
        {
            get { return Status1_Axis_Y1.ActualMaximum; }
            set
            {
                Status1_Axis_Y1.Maximum = value;
                DeviceStatus1.InvalidatePlot(true);
            }
        }

        public double S1Y1_ActualMinimum
        {
            get { return Status1_Axis_Y1.ActualMinimum; }
            set
            {
                Status1_Axis_Y1.Minimum = value;
                DeviceStatus1.InvalidatePlot(true);
            }
        }

        public double S1Y2_ActualMaximum
        {
            get { return Status1_Axis_Y2.ActualMaximum; }
            set
            {
                Status1_Axis_Y2.Maximum = value;
                DeviceStatus1.InvalidatePlot(true);
            }
        }

        public double S1Y2_ActualMinimum
        {
            get { return Status1_Axis_Y2.ActualMinimum; }
            set
            {
                Status1_Axis_Y2.Minimum = value;
                DeviceStatus1.InvalidatePlot(true);
            }
        }

        public double S1X1_ActualMaximum
        {
            get { return Status1_Axis_X.ActualMaximum; }
            set
            {
                Status1_Axis_X.Maximum = value;
                DeviceStatus1.InvalidatePlot(true);
            }
        }

        public double S1X1_ActualMinimum
        {
            get { return Status1_Axis_X.ActualMinimum; }
            set
            {
                Status1_Axis_X.Minimum = value;
                DeviceStatus1.InvalidatePlot(true);
            }
        }
        #endregion

        /// <summary>
        /// The Minimum and Maximum given in the axis initializers are overwritten further down. The
        /// limits in force at start are therefore X 0 to DataLengthLimit, left Y -1800 to 4010 and
        /// right Y -20 to 420.
        /// </summary>
        public PlotView()
        {
            index = 0;
            DynamicLineSeries = new List<LineSeries>();
            #region DeviceStatus1
            Line_PPM = new LineSeries
            {
                Title = "油门脉宽",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                YAxisKey = "S1Y1",
                Color = OxyColor.Parse("#00DD00"),
                TrackerFormatString = "点: {2} {0}: {4:F1} us",
                CanTrackerInterpolatePoints = false
            };

            Line_TargetSpeed = new LineSeries
            {
                Title = "目标转速",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                YAxisKey = "S1Y1",
                Color = OxyColor.Parse("#319B62"),
                TrackerFormatString = "点: {2} {0}: {4:F0} rpm",
                CanTrackerInterpolatePoints = false
            };

            Line_CurrentSpeed = new LineSeries
            {
                Title = "当前转速",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                YAxisKey = "S1Y1",
                Color = OxyColor.Parse("#9A38D7"),
                TrackerFormatString = "点: {2} {0}: {4:F0} rpm",
                CanTrackerInterpolatePoints = false
            };

            Line_Voltage = new LineSeries
            {
                Title = "母线电压",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                YAxisKey = "S1Y2",
                Color = OxyColor.Parse("#2972F4"),
                TrackerFormatString = "点: {2} {0}: {4:F1} V",
                CanTrackerInterpolatePoints = false
            };

            Line_Current = new LineSeries
            {
                Title = "母线电流",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                Color = OxyColor.Parse("#DE3C36"),
                YAxisKey = "S1Y2",
                TrackerFormatString = "点: {2} {0}: {4:F1} A",
                CanTrackerInterpolatePoints = false
            };

            Line_TMos = new LineSeries
            {
                Title = "场管温度",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                YAxisKey = "S1Y2",
                Color = OxyColor.Parse("#F5A400"),
                TrackerFormatString = "点: {2} {0}: {4:F1} \u2103",
                CanTrackerInterpolatePoints = false
            };

            Line_TCap = new LineSeries
            {
                Title = "电容温度",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                YAxisKey = "S1Y2",
                Color = OxyColor.Parse("#D6B404"),
                TrackerFormatString = "点: {2} {0}: {4:F1} \u2103",
                CanTrackerInterpolatePoints = false
            };

            Line_Vs = new LineSeries
            {
                Title = "调制比率",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                YAxisKey = "S1Y2",
                Color = OxyColor.Parse("#99DDFF"),
                TrackerFormatString = "点: {2} {0}: {4:F1} %",
                CanTrackerInterpolatePoints = false
            };

            Line_PhaseCurrent = new LineSeries
            {
                Title = "电机电流",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                YAxisKey = "S1Y2",
                Color = OxyColor.Parse("#FF9C99"),
                TrackerFormatString = "点: {2} {0}: {4:F1} A",
                CanTrackerInterpolatePoints = false
            };

            Line_Acc = new LineSeries
            {
                Title = "加速度值",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                YAxisKey = "S1Y2",
                Color = OxyColor.Parse("#FF0080"),
                TrackerFormatString = "点: {2} {0}: {4:F2} krpm",
                CanTrackerInterpolatePoints = false
            };

            Line_PPMError = new LineSeries
            {
                Title = "油门错误",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                YAxisKey = "S1Y2",
                Color = OxyColor.Parse("#FF0080"),
                TrackerFormatString = "点: {2} {0}: {4:F0} CNT",
                CanTrackerInterpolatePoints = false
            };

            Line_CommError = new LineSeries
            {
                Title = "通信错误",
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                YAxisKey = "S1Y2",
                Color = OxyColor.Parse("#FF0080"),
                TrackerFormatString = "点: {2} {0}: {4:F0} CNT",
                CanTrackerInterpolatePoints = false
            };

            // Zoom on this axis is limited to a visible width between 10 and 10000 points. It is
            // added to Axes first, so Axes[0] elsewhere in the class refers to it.
            Status1_Axis_X = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = 0.0,
                Maximum = 100,
                Key = "S1X1",
                Title = "点",
                IsZoomEnabled = true,
                IsPanEnabled = true,
                MinimumRange = 10,
                MaximumRange = 10000
            };

            Status1_Axis_Y1 = new LinearAxis
            {
                Position = AxisPosition.Left,
                Minimum = -1000.0,
                Maximum = 5500.0,
                Key = "S1Y1",
                Title = "油门/转速",
                TitleColor = OxyColor.Parse("#FF0000"),
                TitlePosition = 0.5,
                Angle = 90, // 90度旋转
                TextColor = OxyColor.Parse("#FF0000"),
                AxislineColor = OxyColor.Parse("#FF0000"),
                TicklineColor = OxyColor.Parse("#FF0000"),
                IsZoomEnabled = true,
                IsPanEnabled = true,
                MajorGridlineStyle = LineStyle.LongDash,
                MajorGridlineColor = OxyColor.Parse("#FFCCE6"),
                MinorGridlineStyle = LineStyle.LongDash,
                MinorGridlineColor = OxyColor.Parse("#EEEEEE"),
            };

            Status1_Axis_Y2 = new LinearAxis
            {
                Position = AxisPosition.Right,
                Minimum = -10.0,
                Maximum = 200.0,
                Key = "S1Y2",
                Title = "电压/电流/温度/调制比",
                TitleColor = OxyColor.Parse("#0000FF"),
                TitlePosition = 0.5,
                TextColor = OxyColor.Parse("#0000FF"),
                AxislineColor = OxyColor.Parse("#0000FF"),
                TicklineColor = OxyColor.Parse("#0000FF")
            };

            // DeviceStatus1 must exist before the S1Y1 and S1Y2 property setters below run,
            // because each setter calls InvalidatePlot on it.
            DeviceStatus1 = new PlotModel();
            IsDrawing = false;
            // Must be assigned before the X axis maximum is taken from it a few lines down.
            DataLengthLimit = 1000;

            DeviceStatus1.DefaultFont = "Microsoft YaHei";
            DeviceStatus1.Background = OxyColor.Parse("#F3FBFF");
            DeviceStatus1.Legends.Add(new Legend { IsLegendVisible = true, LegendPlacement = LegendPlacement.Inside });

            Status1_Axis_X.Minimum = 0;
            Status1_Axis_X.Maximum = DataLengthLimit;
            S1Y1_ActualMaximum = 4010;
            S1Y1_ActualMinimum = -1800;
            S1Y2_ActualMaximum = 420;
            S1Y2_ActualMinimum = -20;

            DeviceStatus1.Axes.Add(Status1_Axis_X);
            DeviceStatus1.Axes.Add(Status1_Axis_Y1);
            DeviceStatus1.Axes.Add(Status1_Axis_Y2);

            // These nine series join the model in this order, which fixes their legend order and
            // the order in which the trimming loops visit them.
            DeviceStatus1.Series.Add(Line_PPM);
            DeviceStatus1.Series.Add(Line_TargetSpeed);
            DeviceStatus1.Series.Add(Line_CurrentSpeed);
            DeviceStatus1.Series.Add(Line_Voltage);
            DeviceStatus1.Series.Add(Line_Current);
            DeviceStatus1.Series.Add(Line_PhaseCurrent);
            DeviceStatus1.Series.Add(Line_TMos);
            DeviceStatus1.Series.Add(Line_TCap);
            DeviceStatus1.Series.Add(Line_Vs);

            #endregion

            DeviceStatus1.InvalidatePlot(true);
        }

        /// <summary>
        /// 添加一组数据并刷新图形
        /// </summary>
        public void AddRecordItemsData(MainViewModel.DataRecordItem item, bool isUpdate)
        {
            // Every fixed series gets a point at the same X, the current index, whether or not it
            // is visible. The index advances only after trimming and panning.
            IsDrawing = true;
            #region DeviceStatus1
            Line_PPM.Points.Add(new DataPoint(index, item.Status.PPM));
            Line_TargetSpeed.Points.Add(new DataPoint(index, item.Status.RPM_Target));
            Line_CurrentSpeed.Points.Add(new DataPoint(index, item.Status.RPM));
            Line_Voltage.Points.Add(new DataPoint(index, item.Status.Voltage));
            Line_Current.Points.Add(new DataPoint(index, item.Status.Current));
            Line_TMos.Points.Add(new DataPoint(index, item.Status.TMos));
            Line_TCap.Points.Add(new DataPoint(index, item.Status.TCap));
            Line_PhaseCurrent.Points.Add(new DataPoint(index, item.Status.PhaseCurrent));
            Line_Vs.Points.Add(new DataPoint(index, item.Status.VsFactor));
            #endregion
            #region 限制并固定插入点的数据长度

            // 超出长度后，删除最前面的点
            if (Line_PPM.Points.Count > DataLengthLimit)
            {
                // The gate checks only the pulse-width series. Inside it, every series in the
                // model, including ones added by title, is checked against the limit and loses at
                // most one leading point per call. With a limit of 1000, the 1001st record brings
                // the count to 1001 and the first point is removed, leaving 1000.
                foreach (LineSeries s in DeviceStatus1.Series)
                {
                    if (s.Points.Count() > DataLengthLimit)
                        s.Points.RemoveAt(0);
                }
            }
            #endregion

            #region 迭代X轴数据点
            // MaxVal is the gap between the visible right edge and the largest X in the data, and
            // range is 15% of the visible width. Multiplying by Scale turns the difference into
            // screen units for Pan, which shifts the axis by delta divided by Scale. The visible
            // maximum therefore lands about 15% of the window beyond the data: with a view of 0 to
            // 1000 and data up to 100, the shift is 750 and the view becomes -750 to 250.
            double MaxVal = Status1_Axis_X.ActualMaximum - DeviceStatus1.Axes[0].DataMaximum;
            double range = (Status1_Axis_X.ActualMaximum - Status1_Axis_X.ActualMinimum) * 0.15;
            double disp = (MaxVal - range) * DeviceStatus1.Axes[0].Scale;
            Status1_Axis_X.Pan(disp);
            #endregion
            // 记录次数 + 1
            index += 1;
            // 当isUpdate为true时刷新图形
            if (isUpdate)
                DeviceStatus1.InvalidatePlot(true);
        }

        /// <summary>
        /// 清除全部图形缓存
        /// </summary>
        public void Clear()
        {
            #region DeviceStatus1
            // 清理所有数据
            foreach (LineSeries s in DeviceStatus1.Series)
            {
                // Empties the points of every series in the model, including series added by
                // title. The series themselves stay in the model.
                s.Points.Clear();
            }
            #endregion
            // 记录次数 清零
            index = 0;
            // The X window returns to 0 through the current DataLengthLimit, so a limit changed
            // with SetDataLengthLimit takes effect here.
            Status1_Axis_X.Minimum = 0;
            Status1_Axis_X.Maximum = DataLengthLimit;
            IsDrawing = false;
            DeviceStatus1.InvalidatePlot(true);
        }

        public void SetDataLengthLimit(uint limit)
        {
            // Only stores the value. Existing points and the current X window stay as they are
            // until the next trim, Clear or ResetXAxes uses the new limit.
            DataLengthLimit = limit;
        }

        /// <summary>
        /// 复原所有轴位置
        /// </summary>
        public void ResetAllAxes(bool enable)
        {
            // Resets zoom and pan on all three axes through the model.
            DeviceStatus1.ResetAllAxes();
        }

        /// <summary>
        ///  设置Y轴范围以适应所有点，并更新X轴指定长度
        /// </summary>
        public void ResetXAxes(int count)
        {
            List<double> dataArray = new List<double>();

            // Reset drops any zoom or pan so that the Minimum and Maximum set next take effect.
            // When count reaches DataLengthLimit, the window covers the last DataLengthLimit X
            // values plus 5 of headroom; otherwise it starts at 0. With a limit of 1000 and index
            // 1500, a count of 1200 gives 500 to 1505, and a count of 300 gives 0 to 1505.
            Status1_Axis_X.Reset();
            if (count >= DataLengthLimit)
            {
                // The subtraction is done as a signed long, so an index smaller than the limit
                // gives a negative minimum.
                Status1_Axis_X.Minimum = index - (long)DataLengthLimit;
                Status1_Axis_X.Maximum = index + 5;
            }
            else
            {
                Status1_Axis_X.Minimum = 0;
                Status1_Axis_X.Maximum = index + 5;
            }

            #region DeviceStatus1
            // Each Y axis is refitted from 0 to the largest MaxY of its fixed series plus 10;
            // series added by title are not considered. If pulse width peaks at 1500 and the
            // speeds at 3200, the left axis becomes 0 to 3210.
            dataArray.Clear();
            dataArray.Add(Line_PPM.MaxY);
            dataArray.Add(Line_TargetSpeed.MaxY);
            dataArray.Add(Line_CurrentSpeed.MaxY);
            Status1_Axis_Y1.Reset();
            Status1_Axis_Y1.Minimum = 0;
            Status1_Axis_Y1.Maximum = dataArray.Max() + 10;

            dataArray.Clear();
            dataArray.Add(Line_Voltage.MaxY);
            dataArray.Add(Line_Current.MaxY);
            dataArray.Add(Line_PhaseCurrent.MaxY);
            dataArray.Add(Line_TMos.MaxY);
            dataArray.Add(Line_TCap.MaxY);
            dataArray.Add(Line_Vs.MaxY);
            Status1_Axis_Y2.Reset();
            Status1_Axis_Y2.Minimum = 0;
            Status1_Axis_Y2.Maximum = dataArray.Max() + 10;
            #endregion
            DeviceStatus1.InvalidatePlot(true);
        }

        /// <summary>
        /// Sets the X value the next appended point receives. It does not move existing points or
        /// the axis.
        /// </summary>
        public void ResetIndex(int count)
        {
            index = count;
        }

        // 设置显示波形
        public void SetSeriesVisiable(int mask)
        {
            // Each fixed series is visible and listed in the legend only when its MASK bit is set;
            // with a mask of 0x18, only voltage and current remain. Bits outside MASK are never
            // tested.
            Line_PPM.IsVisible = (mask & (int)MASK.MASK_PPM) == 0 ? false : true;
            Line_PPM.RenderInLegend = Line_PPM.IsVisible;
            Line_TargetSpeed.IsVisible = (mask & (int)MASK.MASK_TARGET_RPM) == 0 ? false : true;
            Line_TargetSpeed.RenderInLegend = Line_TargetSpeed.IsVisible;
            Line_CurrentSpeed.IsVisible = (mask & (int)MASK.MASK_CURRENT_RPM) == 0 ? false : true;
            Line_CurrentSpeed.RenderInLegend = Line_CurrentSpeed.IsVisible;
            Line_Voltage.IsVisible = (mask & (int)MASK.MASK_VOLTAGE) == 0 ? false : true;
            Line_Voltage.RenderInLegend = Line_Voltage.IsVisible;
            Line_Current.IsVisible = (mask & (int)MASK.MASK_CURRENT) == 0 ? false : true;
            Line_Current.RenderInLegend = Line_Current.IsVisible;
            Line_TMos.IsVisible = (mask & (int)MASK.MASK_TMOS) == 0 ? false : true;
            Line_TMos.RenderInLegend = Line_TMos.IsVisible;
            Line_TCap.IsVisible = (mask & (int)MASK.MASK_TCAP) == 0 ? false : true;
            Line_TCap.RenderInLegend = Line_TCap.IsVisible;
            Line_PhaseCurrent.IsVisible = (mask & (int)MASK.MASK_PHASE_CURRENT) == 0 ? false : true;
            Line_PhaseCurrent.RenderInLegend = Line_PhaseCurrent.IsVisible;
            Line_Vs.IsVisible = (mask & (int)MASK.MASK_VS) == 0 ? false : true;
            Line_Vs.RenderInLegend = Line_Vs.IsVisible;

            DeviceStatus1.InvalidatePlot(true);
        }

        public void SetSeriesVisiable(string title, bool visiable)
        {
            // Matches on title and stops at the first match; an unknown title changes nothing.
            // Unlike the mask overload, this one does not invalidate the plot, so the change
            // appears on the next redraw.
            foreach (var s in DeviceStatus1.Series)
            {
                if (s.Title == title)
                {
                    s.IsVisible = visiable;
                    s.RenderInLegend = visiable;
                    break;
                }
            }
        }

        public bool AddSeries(LineSeries series)
        {
            // 查找是否存在
            foreach (var s in DeviceStatus1.Series)
            {
                // Titles act as series keys: if a series with the same title is already in the
                // model, the new one is refused with false and nothing is added.
                if (s.Title == series.Title)
                    return false;
            }
            // Only LineSeries can enter the model through these methods, which the LineSeries
            // casts in the Clear, ClearSeriesData, AddSeriesData and trimming loops depend on.
            DeviceStatus1.Series.Add(series);
            return true;
        }

        public bool SeriesExist(string title)
        {
            // Linear search by title over every series, including the fixed ones.
            foreach (var s in DeviceStatus1.Series)
            {
                if (s.Title == title)
                    return true;
            }
            return false;
        }

        public bool AddSeries(LineSeries series, List<double> values, bool update)
        {
            // 查找是否存在
            foreach (var s in DeviceStatus1.Series)
            {
                if (s.Title == series.Title)
                    return false;
            }
            // After the duplicate check, the series is added and then filled through
            // AddSeriesData, which finds it by the same title. Its points start at the current
            // index and advance it.
            DeviceStatus1.Series.Add(series);
            AddSeriesData(series.Title, values, update);
            return true;
        }

        public void RemoveSeries(string title)
        {
            foreach (var s in DeviceStatus1.Series)
            {
                if (s.Title == title)
                {
                    // Stopping right after Remove avoids continuing the enumeration over the
                    // collection it has just changed.
                    DeviceStatus1.Series.Remove(s);
                    break;
                }
            }
        }

        public void ClearSeriesData(string title, bool update)
        {
            foreach (LineSeries s in DeviceStatus1.Series)
            {
                if (s.Title == title)
                {
                    // With update set, a hidden series is made visible and listed in the legend
                    // before the redraw. Without it, the points are cleared but the chart is not
                    // redrawn.
                    s.Points.Clear();
                    if(update)
                    {
                        if(s.IsVisible == false)
                        {
                            s.IsVisible = true;
                            s.RenderInLegend = true;
                        }
                        DeviceStatus1.InvalidatePlot(true);
                    }   
                    break;
                }
            }
        }

        public void AddSeriesData(string title, List<double> values, bool update)
        {
            foreach (LineSeries s in DeviceStatus1.Series)
            {
                if (s.Title == title)
                {
                    // 超出长度后，删除最前面的点
                    if(s.Points.Count > DataLengthLimit)
                    {
                        // Trimming happens before appending, and only once the series already
                        // holds more than DataLengthLimit points. It removes as many leading
                        // points as there are new values, capped at the current count. With a
                        // limit of 1000, 1001 points and 50 new values, 50 points are removed and
                        // the count is back to 1001 after the append.
                        s.Points.RemoveRange(0, System.Math.Min(values.Count, s.Points.Count));
                    }

                    List<DataPoint> points = new List<DataPoint>();
                    foreach (double d in values)
                    {
                        // Each value takes its own X from the shared index, so a batch of 50
                        // advances index by 50 and later records from AddRecordItemsData continue
                        // after it.
                        DataPoint p = new DataPoint(index, d);
                        points.Add(p);
                        index += 1;
                    }
                    s.Points.AddRange(points);

                    #region 迭代X轴数据点
                    // Same panning as in AddRecordItemsData, which keeps the newest data about 15%
                    // of the visible width from the right edge.
                    double MaxVal = Status1_Axis_X.ActualMaximum - DeviceStatus1.Axes[0].DataMaximum;
                    double range = (Status1_Axis_X.ActualMaximum - Status1_Axis_X.ActualMinimum) * 0.15;
                    double disp = (MaxVal - range) * DeviceStatus1.Axes[0].Scale;
                    Status1_Axis_X.Pan(disp);
                    #endregion

                    // As in ClearSeriesData, update forces a hidden series visible before the
                    // redraw. If no series matches the title, nothing is added and index is
                    // unchanged.
                    if (update)
                    {
                        if (s.IsVisible == false)
                        {
                            s.IsVisible = true;
                            s.RenderInLegend = true;
                        }
                        DeviceStatus1.InvalidatePlot(true);
                    }
                    break;
                }
            }
        }
    }
}
