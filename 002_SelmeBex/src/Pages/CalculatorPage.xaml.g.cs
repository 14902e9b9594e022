#pragma warning disable CS0108, CS8950
namespace SelmeBex.Pages
{
    /// <summary>
    /// CalculatorPage
    /// </summary>
    public sealed partial class CalculatorPage : global::Microsoft.UI.Xaml.Controls.Page, global::System.IDisposable, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class CalculatorPage_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ICalculatorPage_Bindings
        {
            private partial class CalculatorPage_obj1_BindingsTracking
            {
                public void RegisterTwoWayListener_40(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_40_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_41(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_41_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_42(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_42_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_53(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_53_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_54(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_54_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_55(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_55_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_56(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_56_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_57(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_57_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_58(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_58_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_59(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_59_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_60(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_60_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_71(global::Microsoft.UI.Xaml.Controls.ComboBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_71_SelectedIndex();
                        }
                    }));
                }

                public void RegisterTwoWayListener_87(global::Microsoft.UI.Xaml.Controls.ComboBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_87_SelectedIndex();
                        }
                    }));
                }

                public void RegisterTwoWayListener_88(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_88_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_89(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_89_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_96(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_96_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_97(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_97_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_98(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_98_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_99(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_99_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_100(global::Microsoft.UI.Xaml.Controls.ComboBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_100_SelectedIndex();
                        }
                    }));
                }

                public void RegisterTwoWayListener_101(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_101_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_102(global::Microsoft.UI.Xaml.Controls.ComboBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_102_SelectedItem();
                        }
                    }));
                }

                public void RegisterTwoWayListener_103(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_103_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_104(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_104_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_105(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_105_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_106(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_106_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_107(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_107_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_108(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_108_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_109(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_109_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_110(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_110_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_126(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_126_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_127(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_127_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_128(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_128_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_129(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_129_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_130(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_130_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_131(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_131_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_132(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_132_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_133(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_133_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_134(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_134_Value();
                        }
                    }));
                }

                public void RegisterTwoWayListener_146(global::Microsoft.UI.Xaml.Controls.ComboBox sourceObject)
                {
                    ((global::Microsoft.UI.Xaml.DependencyObject)sourceObject).RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, new global::Microsoft.UI.Xaml.DependencyPropertyChangedCallback((sender, prop) =>
                    {
                        CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_146_SelectedIndex();
                        }
                    }));
                }
            }
        }
    }
}

#pragma warning restore CS0108, CS8950
