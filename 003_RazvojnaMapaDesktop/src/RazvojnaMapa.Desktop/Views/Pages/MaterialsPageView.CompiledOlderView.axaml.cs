#pragma warning disable 1591

namespace RazvojnaMapa.Desktop.Views.Pages
{
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Metadata;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Controls.Templates;
    using global::Avalonia.Data;
    using global::Avalonia.Diagnostics;
    using global::Avalonia.Layout;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Immutable;
    using global::Avalonia.Platform;
    using global::Avalonia.Styling;
    using global::Avalonia.Controls.Converters;
    using global::System;
    using global::System.Data;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using global::Avalonia.Controls.Documents;
    using global::Avalonia.Input;
    using global::Avalonia.Animation;
    using global::System.Collections.Generic;
    using global::RazvojnaMapa.Desktop.ViewModels.Pages;
    using global::System.Collections;
    using Avalonia.Data.Converters;
    
    public  partial class MaterialsPageView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_11
        {
            /// <summary>
            /// Returns the outer StackPanel as object, the same IServiceProvider-to-object shape
            /// that Build_16 passes as function pointers. The panel holds the input row and then
            /// the error text, and has a bottom margin of 6.
            /// </summary>
            public static object Build_13(global::System.IServiceProvider p)
            {
                // Every step in this method goes through ctx. That covers each
                // PushParent/PopParent pair and each ProvideTargetProperty write, and each binding
                // extension receives ctx as its service provider.
                CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> ctx = CreateContext(p);
                ctx.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                object inflatedN1 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(inflatedN1)).BeginInit();
                global::Avalonia.Controls.StackPanel rootN0 = (global::Avalonia.Controls.StackPanel)inflatedN1;
                // The root stays pushed until the last PopParent, just before its EndInit. Every
                // push in this method is matched by a pop in reverse nesting order, so inserting a
                // control means inserting both calls at the matching depth.
                ctx.PushParent(rootN0);
                ((global::Avalonia.Layout.Layoutable)(rootN0)).Margin = new global::Avalonia.Thickness(0,0,0,6);
                // inflatedN1a, rootN10 and later rootN14 all refer to the same outer panel, and
                // inflatedN1a is what the method returns.
                object inflatedN1a = inflatedN1;
                global::Avalonia.Controls.StackPanel rootN10 = (global::Avalonia.Controls.StackPanel)inflatedN1;
                global::Avalonia.Controls.StackPanel rootN14;
                global::Avalonia.Controls.Control rootN11;
                // Controls are appended to this collection in order, so the wrap panel (input row)
                // comes first and the error TextBlock second.
                global::Avalonia.Controls.Controls _aN12 = ((global::Avalonia.Controls.Panel)(rootN10)).Children;
                {
                    {
                        // The wrap panel is added to its parent's Children right after BeginInit,
                        // before any of its own children or properties exist. Its EndInit runs
                        // only after all three of its children are finished.
                        global::Avalonia.Controls.WrapPanel Node13 = new global::Avalonia.Controls.WrapPanel();
                        rootN11 = Node13;
                        ((global::System.ComponentModel.ISupportInitialize)(Node13)).BeginInit();
                        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>) _aN12).Add((global::Avalonia.Controls.Control)(Node13));
                        
                    }
                    // The wrap panel becomes the current parent for its three children: the text
                    // box and the two buttons, which wrap onto a new line when the row is too
                    // narrow.
                    global::Avalonia.Controls.WrapPanel rootN13 = (global::Avalonia.Controls.WrapPanel)rootN11;
                    global::Avalonia.Controls.WrapPanel rootN18;
                    ctx.PushParent(rootN13);
                    global::Avalonia.Controls.Control rootN15;
                    global::Avalonia.Controls.Controls _aN16 = ((global::Avalonia.Controls.Panel)(rootN13)).Children;
                    {
                        {
                            // The text box is created, BeginInit is called and it is added as the
                            // first child of the wrap panel before its bindings and sizes are set.
                            global::Avalonia.Controls.TextBox Node17 = new global::Avalonia.Controls.TextBox();
                            rootN15 = Node17;
                            ((global::System.ComponentModel.ISupportInitialize)(Node17)).BeginInit();
                            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>) _aN16).Add((global::Avalonia.Controls.Control)(Node17));
                            
                        }
                        global::Avalonia.Controls.TextBox rootN17 = (global::Avalonia.Controls.TextBox)rootN15;
                        ctx.PushParent(rootN17);
                        global::Avalonia.Controls.TextBox rootN19;
                        {
                            // Each binding block re-reads rootN17 into its own local, so the
                            // blocks are independent and can be reordered without sharing state.
                            rootN19 = rootN17;
                            global::Avalonia.Controls.TextBox vN19 = (global::Avalonia.Controls.TextBox)rootN19;
                            global::Avalonia.AvaloniaProperty bindN20 = global::Avalonia.Controls.TextBox.TextProperty;
                            // This path has no ancestor step. It starts at the text box's own data
                            // context and reads the property given by XamlIlHelpers.gpo() through
                            // an INotifyPropertyChanged accessor, so change notifications from
                            // that object refresh the text.
                            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extensionN20 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.gpo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                            CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> contextN20 = ctx;
                            // ProvideTargetProperty is set only around ProvideValue and cleared to
                            // null right after. Without the reset, the next extension that gets
                            // ctx would see this block's target property.
                            ctx.ProvideTargetProperty = global::Avalonia.Controls.TextBox.TextProperty;
                            global::Avalonia.Data.CompiledBinding bindingN20 = extensionN20.ProvideValue((global::System.IServiceProvider)contextN20);
                            ctx.ProvideTargetProperty = null;
                            ((global::Avalonia.AvaloniaObject)vN19).Bind((global::Avalonia.AvaloniaProperty)bindN20, (global::Avalonia.Data.BindingBase)bindingN20);
                            
                        }
                        ((global::Avalonia.Layout.Layoutable)(rootN19)).Width = 220D;
                        ((global::Avalonia.Layout.Layoutable)(rootN19)).Margin = new global::Avalonia.Thickness(0, 0, 8, 4);
                        // MaxLength 60 stops input once the text has 60 characters. Width 220
                        // fixes the box size whatever the text length, and the 8/4 right and
                        // bottom margins space it from the buttons and from the next wrapped line.
                        rootN19.MaxLength = 60;
                        {
                            rootN19 = rootN17;
                            global::Avalonia.Controls.TextBox vN22 = (global::Avalonia.Controls.TextBox)rootN19;
                            // The accessible name comes from the property given by
                            // XamlIlHelpers.gpr() on the same local data context as the text, so
                            // assistive tools announce the field by that value.
                            global::Avalonia.AvaloniaProperty bindN23 = global::Avalonia.Automation.AutomationProperties.NameProperty;
                            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extensionN23 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.gpr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                            CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> contextN23 = ctx;
                            ctx.ProvideTargetProperty = global::Avalonia.Automation.AutomationProperties.NameProperty;
                            global::Avalonia.Data.CompiledBinding bindingN23 = extensionN23.ProvideValue((global::System.IServiceProvider)contextN23);
                            ctx.ProvideTargetProperty = null;
                            ((global::Avalonia.AvaloniaObject)vN22).Bind((global::Avalonia.AvaloniaProperty)bindN23, (global::Avalonia.Data.BindingBase)bindingN23);
                            
                        }
                        // Popping the text box makes the wrap panel the current parent again
                        // before the text box's EndInit and before the first button is built.
                        ctx.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)(rootN17)).EndInit();
                    }
                    // rootN18 is the wrap panel once more, so the button below is appended after
                    // the text box.
                    rootN18 = rootN13;
                    global::Avalonia.Controls.Control rootN24;
                    global::Avalonia.Controls.Controls _aN25 = ((global::Avalonia.Controls.Panel)(rootN18)).Children;
                    {
                        {
                            // The first button is created and added to the wrap panel before its
                            // class, margin and bindings are set.
                            global::Avalonia.Controls.Button Node26 = new global::Avalonia.Controls.Button();
                            rootN24 = Node26;
                            ((global::System.ComponentModel.ISupportInitialize)(Node26)).BeginInit();
                            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>) _aN25).Add((global::Avalonia.Controls.Control)(Node26));
                            
                        }
                        global::Avalonia.Controls.Button rootN26 = (global::Avalonia.Controls.Button)rootN24;
                        ctx.PushParent(rootN26);
                        global::Avalonia.Controls.Button rootN28;
                        {
                            rootN28 = rootN26;
                            ((global::Avalonia.StyledElement)(rootN28)).Classes.Add("secondary");
                            ((global::Avalonia.Layout.Layoutable)(rootN28)).Margin = new global::Avalonia.Thickness(0, 0, 8, 4);
                            global::Avalonia.Controls.Button vN28 = (global::Avalonia.Controls.Button)rootN28;
                            // Unlike the text box, the content path climbs to the nearest
                            // UserControl ancestor (index 0 is the first match) and reads that
                            // control's DataContext. It then casts it to MaterialsPageViewModel
                            // and follows the property from XamlIlHelpers.fkq() and then the one
                            // from gpt(), so the label comes from the page view model, not the
                            // local data context.
                            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extensionN32 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::RazvojnaMapa.Desktop.ViewModels.Pages.MaterialsPageViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.fkq(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.gpt(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                            CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> contextN32 = ctx;
                            // Content is the target while this extension produces its binding,
                            // even though the binding is applied through XamlDynamicSetters.jne
                            // below rather than through Bind.
                            ctx.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
                            global::Avalonia.Data.CompiledBinding bindingN32 = extensionN32.ProvideValue((global::System.IServiceProvider)contextN32);
                            ctx.ProvideTargetProperty = null;
                            CompiledAvaloniaXaml.XamlDynamicSetters.jne(vN28, bindingN32);
                            
                        }
                        {
                            rootN28 = rootN26;
                            global::Avalonia.Controls.Button vN29 = (global::Avalonia.Controls.Button)rootN28;
                            global::Avalonia.AvaloniaProperty bindN30 = global::Avalonia.Controls.Button.CommandProperty;
                            // The command uses the same ancestor-DataContext route as the content,
                            // but stops one step in, at the property given by XamlIlHelpers.gpv()
                            // on MaterialsPageViewModel.
                            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extensionN30 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::RazvojnaMapa.Desktop.ViewModels.Pages.MaterialsPageViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.gpv(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                            CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> contextN30 = ctx;
                            ctx.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                            global::Avalonia.Data.CompiledBinding bindingN30 = extensionN30.ProvideValue((global::System.IServiceProvider)contextN30);
                            ctx.ProvideTargetProperty = null;
                            ((global::Avalonia.AvaloniaObject)vN29).Bind((global::Avalonia.AvaloniaProperty)bindN30, (global::Avalonia.Data.BindingBase)bindingN30);
                            
                        }
                        {
                            rootN28 = rootN26;
                            global::Avalonia.Controls.Button vN33 = (global::Avalonia.Controls.Button)rootN28;
                            // This extension has no path, so it binds to the button's data context
                            // as a whole. The command on the page view model therefore receives
                            // the local data object as its parameter.
                            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extensionN35 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                            CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> contextN35 = ctx;
                            ctx.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandParameterProperty;
                            global::Avalonia.Data.CompiledBinding bindingN35 = extensionN35.ProvideValue((global::System.IServiceProvider)contextN35);
                            ctx.ProvideTargetProperty = null;
                            CompiledAvaloniaXaml.XamlDynamicSetters.jnd(vN33, bindingN35);
                            
                        }
                        // The first button is popped and then ended, leaving the wrap panel as the
                        // parent for the second button.
                        ctx.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)(rootN26)).EndInit();
                    }
                    rootN18 = rootN13;
                    global::Avalonia.Controls.Control rootN36;
                    global::Avalonia.Controls.Controls _aN37 = ((global::Avalonia.Controls.Panel)(rootN18)).Children;
                    {
                        {
                            // The second button follows the first exactly: same class, margin and
                            // parameter. Only its content comes from fkq() then gpx(), and its
                            // command from gpz().
                            global::Avalonia.Controls.Button Node39 = new global::Avalonia.Controls.Button();
                            rootN36 = Node39;
                            ((global::System.ComponentModel.ISupportInitialize)(Node39)).BeginInit();
                            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>) _aN37).Add((global::Avalonia.Controls.Control)(Node39));
                            
                        }
                        global::Avalonia.Controls.Button rootN39 = (global::Avalonia.Controls.Button)rootN36;
                        ctx.PushParent(rootN39);
                        global::Avalonia.Controls.Button rootN41;
                        {
                            rootN41 = rootN39;
                            ((global::Avalonia.StyledElement)(rootN41)).Classes.Add("secondary");
                            ((global::Avalonia.Layout.Layoutable)(rootN41)).Margin = new global::Avalonia.Thickness(0, 0, 8, 4);
                            global::Avalonia.Controls.Button vN41 = (global::Avalonia.Controls.Button)rootN41;
                            // The content path again runs from the UserControl's DataContext cast
                            // to MaterialsPageViewModel through fkq(). It ends at gpx() instead of
                            // gpt(), so the two buttons show different values from the same
                            // intermediate object.
                            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extensionN45 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::RazvojnaMapa.Desktop.ViewModels.Pages.MaterialsPageViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.fkq(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.gpx(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                            CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> contextN45 = ctx;
                            ctx.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
                            global::Avalonia.Data.CompiledBinding bindingN45 = extensionN45.ProvideValue((global::System.IServiceProvider)contextN45);
                            ctx.ProvideTargetProperty = null;
                            CompiledAvaloniaXaml.XamlDynamicSetters.jne(vN41, bindingN45);
                            
                        }
                        {
                            rootN41 = rootN39;
                            global::Avalonia.Controls.Button vN42 = (global::Avalonia.Controls.Button)rootN41;
                            global::Avalonia.AvaloniaProperty bindN43 = global::Avalonia.Controls.Button.CommandProperty;
                            // The command is the property given by XamlIlHelpers.gpz() on the page
                            // view model. Both buttons pass the same local data context as their
                            // parameter, so only the bound command tells their actions apart.
                            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extensionN43 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::RazvojnaMapa.Desktop.ViewModels.Pages.MaterialsPageViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.gpz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                            CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> contextN43 = ctx;
                            ctx.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
                            global::Avalonia.Data.CompiledBinding bindingN43 = extensionN43.ProvideValue((global::System.IServiceProvider)contextN43);
                            ctx.ProvideTargetProperty = null;
                            ((global::Avalonia.AvaloniaObject)vN42).Bind((global::Avalonia.AvaloniaProperty)bindN43, (global::Avalonia.Data.BindingBase)bindingN43);
                            
                        }
                        {
                            rootN41 = rootN39;
                            global::Avalonia.Controls.Button vN46 = (global::Avalonia.Controls.Button)rootN41;
                            // As with the first button, an empty path makes the parameter the
                            // button's own data context.
                            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extensionN48 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
                            CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> contextN48 = ctx;
                            ctx.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandParameterProperty;
                            global::Avalonia.Data.CompiledBinding bindingN48 = extensionN48.ProvideValue((global::System.IServiceProvider)contextN48);
                            ctx.ProvideTargetProperty = null;
                            CompiledAvaloniaXaml.XamlDynamicSetters.jnd(vN46, bindingN48);
                            
                        }
                        ctx.PopParent();
                        ((global::System.ComponentModel.ISupportInitialize)(rootN39)).EndInit();
                    }
                    // The wrap panel is popped and ended only after all three children are
                    // complete, so its EndInit sees the finished row.
                    ctx.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)(rootN13)).EndInit();
                }
                // rootN14 points back at the outer panel, so the error TextBlock lands below the
                // input row rather than inside it.
                rootN14 = rootN10;
                global::Avalonia.Controls.Control rootN50;
                global::Avalonia.Controls.Controls _aN51 = ((global::Avalonia.Controls.Panel)(rootN14)).Children;
                {
                    {
                        // The error TextBlock is created and appended to the outer panel before
                        // its class and bindings are set.
                        global::Avalonia.Controls.TextBlock Node52 = new global::Avalonia.Controls.TextBlock();
                        rootN50 = Node52;
                        ((global::System.ComponentModel.ISupportInitialize)(Node52)).BeginInit();
                        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>) _aN51).Add((global::Avalonia.Controls.Control)(Node52));
                        
                    }
                    global::Avalonia.Controls.TextBlock rootN52 = (global::Avalonia.Controls.TextBlock)rootN50;
                    ctx.PushParent(rootN52);
                    global::Avalonia.Controls.TextBlock rootN54;
                    {
                        rootN54 = rootN52;
                        ((global::Avalonia.StyledElement)(rootN54)).Classes.Add("fieldError");
                        global::Avalonia.Controls.TextBlock vN53 = (global::Avalonia.Controls.TextBlock)rootN54;
                        global::Avalonia.AvaloniaProperty bindN55 = global::Avalonia.Visual.IsVisibleProperty;
                        // Visibility reads the property given by XamlIlHelpers.gqc() from the
                        // local data context, so the message takes up space only while that value
                        // is true.
                        global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extensionN57 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.gqc(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                        CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> contextN57 = ctx;
                        ctx.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                        global::Avalonia.Data.CompiledBinding bindingN57 = extensionN57.ProvideValue((global::System.IServiceProvider)contextN57);
                        ctx.ProvideTargetProperty = null;
                        ((global::Avalonia.AvaloniaObject)vN53).Bind((global::Avalonia.AvaloniaProperty)bindN55, (global::Avalonia.Data.BindingBase)bindingN57);
                        ((global::Avalonia.Controls.TextBlock)(rootN54)).TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                        // The message text comes from the page view model path fkq() then gqe(),
                        // while visibility comes from the local data context. Text and visibility
                        // are therefore driven by two different objects, and wrapping keeps long
                        // messages inside the panel width.
                        global::Avalonia.Controls.TextBlock vN54 = (global::Avalonia.Controls.TextBlock)rootN54;
                        global::Avalonia.AvaloniaProperty bindN58 = global::Avalonia.Controls.TextBlock.TextProperty;
                        global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extensionN58 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::RazvojnaMapa.Desktop.ViewModels.Pages.MaterialsPageViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.fkq(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.gqe(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                        CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> contextN58 = ctx;
                        ctx.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                        global::Avalonia.Data.CompiledBinding bindingN58 = extensionN58.ProvideValue((global::System.IServiceProvider)contextN58);
                        ctx.ProvideTargetProperty = null;
                        ((global::Avalonia.AvaloniaObject)vN54).Bind((global::Avalonia.AvaloniaProperty)bindN58, (global::Avalonia.Data.BindingBase)bindingN58);
                        
                    }
                    // The TextBlock is popped and ended before the outer panel, which keeps the
                    // pops in reverse order of the pushes.
                    ctx.PopParent();
                    ((global::System.ComponentModel.ISupportInitialize)(rootN52)).EndInit();
                }
                // Popping the outer panel empties the parent stack this method built, and only
                // then does the root get its EndInit.
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(rootN10)).EndInit();
                // The returned object is the outer StackPanel with the input row and error text
                // already attached.
                return inflatedN1a;
            }
            /// <summary>
            /// Builds a ScrollViewer with horizontal scrolling disabled and vertical scrolling on
            /// Auto, both set at Template priority so local values on the instance override them.
            /// Because horizontal scrolling is disabled, content is measured to the viewport width
            /// and the scroll bar only appears vertically.
            /// </summary>
            public static object Build_14(global::System.IServiceProvider p)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> ctx = CreateContext(p);
                ctx.IntermediateRoot = new global::Avalonia.Controls.ScrollViewer();
                object inflatedN1 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(inflatedN1)).BeginInit();
                ((global::Avalonia.AvaloniaObject)(inflatedN1)).SetValue(global::Avalonia.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(inflatedN1)).SetValue(global::Avalonia.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, global::Avalonia.Data.BindingPriority.Template);
                // mainStorageN1 and inflatedN1a are the same viewer: one is used to assign
                // Content, the other is returned.
                object mainStorageN1 = inflatedN1;
                object inflatedN1a = inflatedN1;
                {
                    {
                        // The ItemsPresenter becomes the viewer's content. A TemplateBinding ties
                        // its ItemsPanel to the templated parent's ItemsControl.ItemsPanel, so
                        // changing the owner's panel template changes the presenter's layout
                        // without touching this builder.
                        global::Avalonia.Controls.Presenters.ItemsPresenter Node5 = new global::Avalonia.Controls.Presenters.ItemsPresenter();
                        ((global::System.ComponentModel.ISupportInitialize)(Node5)).BeginInit();
                        ((global::Avalonia.Controls.ContentControl)(mainStorageN1)).Content = Node5;
                        ((global::Avalonia.AvaloniaObject)(Node5)).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ItemsPresenter.ItemsPanelProperty, new TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ItemsControl.ItemsPanelProperty).ProvideValue());
                        ((global::System.ComponentModel.ISupportInitialize)(Node5)).EndInit();
                        
                    }
                }
                ((global::System.ComponentModel.ISupportInitialize)(inflatedN1)).EndInit();
                return inflatedN1a;
            }
            /// <summary>
            /// Returns a VirtualizingStackPanel with no properties set, so it keeps its default
            /// orientation and settings. BeginInit and EndInit run back to back because there is
            /// nothing to configure in between.
            /// </summary>
            public static object Build_15(global::System.IServiceProvider p)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> ctx = CreateContext(p);
                ctx.IntermediateRoot = new global::Avalonia.Controls.VirtualizingStackPanel();
                object inflatedN1 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(inflatedN1)).BeginInit();
                ((global::System.ComponentModel.ISupportInitialize)(inflatedN1)).EndInit();
                return inflatedN1;
            }
            /// <summary>
            /// Marked unsafe because it takes the addresses of Build_17 and Build_18 as function
            /// pointers (delegate*), which C# allows only in an unsafe context.
            /// </summary>
            public static unsafe object Build_16(global::System.IServiceProvider p)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> ctx = CreateContext(p);
                ctx.IntermediateRoot = new global::Avalonia.Controls.ItemsControl();
                object inflatedN1 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(inflatedN1)).BeginInit();
                global::Avalonia.Controls.ItemsControl rootN0 = (global::Avalonia.Controls.ItemsControl)inflatedN1;
                // The ItemsControl stays pushed while its ItemsSource, ItemsPanel and ItemTemplate
                // are set, and it is popped just before its EndInit.
                ctx.PushParent(rootN0);
                object inflatedN1a = inflatedN1;
                // rootN0a, rootN5 and inflatedN1a are all the same ItemsControl under different
                // locals: one for EndInit, one for property setting and one for the return.
                global::Avalonia.Controls.ItemsControl rootN0a = (global::Avalonia.Controls.ItemsControl)inflatedN1a;
                global::Avalonia.Controls.ItemsControl rootN5 = (global::Avalonia.Controls.ItemsControl)inflatedN1a;
                {
                    global::Avalonia.Controls.ItemsControl vN5 = (global::Avalonia.Controls.ItemsControl)rootN5;
                    global::Avalonia.AvaloniaProperty bindN6 = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
                    // ItemsSource reads the property given by XamlIlHelpers.gqt() from the
                    // control's own data context through an INotifyPropertyChanged accessor, so
                    // swapping that property swaps the whole item list.
                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extensionN6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.gqt(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
                    CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> contextN6 = ctx;
                    ctx.ProvideTargetProperty = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
                    global::Avalonia.Data.CompiledBinding bindingN6 = extensionN6.ProvideValue((global::System.IServiceProvider)contextN6);
                    ctx.ProvideTargetProperty = null;
                    ((global::Avalonia.AvaloniaObject)vN5).Bind((global::Avalonia.AvaloniaProperty)bindN6, (global::Avalonia.Data.BindingBase)bindingN6);
                    ((global::Avalonia.Controls.ItemsControl)(rootN5)).ItemsPanel = new global::Avalonia.Markup.Xaml.Templates.ItemsPanelTemplate { Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>(
                                                     (nint)(delegate*<global::System.IServiceProvider, object>)(&Build_17), (global::System.IServiceProvider)ctx) };
                    // The ItemsPanelTemplate assigned just above wraps a pointer to Build_17,
                    // together with the current ctx, in DeferredTransformationFactoryV3. The
                    // horizontal panel is therefore created only when the template is applied, not
                    // here, and the DataTemplate below works the same way with Build_18.
                    global::Avalonia.Controls.ItemsControl rootN7 = (global::Avalonia.Controls.ItemsControl)rootN5;
                    global::Avalonia.Markup.Xaml.Templates.DataTemplate Node37;
                    {
                        // The DataTemplate is pushed while its DataType and Content are set, so
                        // ctx has the template on its parent stack at the moment the Build_18
                        // factory captures it.
                        Node37 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
                        ctx.PushParent(Node37);
                        // Setting DataType to MaterialCard makes the template match only items of
                        // that type. Items of any other type in the source do not use it.
                        Node37.DataType = typeof(global::RazvojnaMapa.Desktop.ViewModels.Pages.MaterialCard);
                        Node37.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>(
                                 (nint)(delegate*<global::System.IServiceProvider, object>)(&Build_18), (global::System.IServiceProvider)ctx);
                        // The template is popped before being assigned as ItemTemplate, leaving
                        // the ItemsControl as the current parent again.
                        ctx.PopParent();
                    }
                    ((global::Avalonia.Controls.ItemsControl)(rootN7)).ItemTemplate = Node37;
                }
                // The ItemsControl is popped and ended after its item template is in place, so
                // EndInit sees source, panel and template together.
                ctx.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(rootN0a)).EndInit();
                return inflatedN1a;
            }
            /// <summary>
            /// Builds the items panel as a horizontal StackPanel with 8 units of spacing, both at
            /// Template priority. Items sit side by side, so three items 100 wide take 3 × 100 + 2
            /// × 8 = 316 units.
            /// </summary>
            public static object Build_17(global::System.IServiceProvider p)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::RazvojnaMapa.Desktop.Views.Pages.MaterialsPageView> ctx = CreateContext(p);
                ctx.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                object inflatedN1 = ctx.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(inflatedN1)).BeginInit();
                ((global::Avalonia.AvaloniaObject)(inflatedN1)).SetValue(global::Avalonia.Controls.StackPanel.OrientationProperty, global::Avalonia.Layout.Orientation.Horizontal, global::Avalonia.Data.BindingPriority.Template);
                ((global::Avalonia.AvaloniaObject)(inflatedN1)).SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 8D, global::Avalonia.Data.BindingPriority.Template);
                ((global::System.ComponentModel.ISupportInitialize)(inflatedN1)).EndInit();
                return inflatedN1;
            }
        }
    }
}
