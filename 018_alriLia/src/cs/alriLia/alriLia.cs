/*
 * Turns an ASP.NET page into an endpoint for script-driven callbacks, which are requests whose
 * OBPostReq header is "true". OnInit creates the Callback helper pb1, serves the client script
 * file for getScript requests and picks up a cached view-state id; the Load handler
 * LoadCallbackData then resolves the posted event name to a public method on a named control, the
 * page or its master, binds posted values to parameters by name and writes the result back. During
 * callbacks, script and hidden-field registrations become script responses instead of markup, and
 * registeredScripts, kept in Session under the raw URL, tells which keys the full page load
 * already sent. View state can live in the ASP.NET cache under a generated id, and Render injects
 * the client script into the head or a placeholder on normal requests.
 */
using System;
using System.Web;
using System.IO;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using System.Reflection;
using System.ComponentModel;
using System.Drawing.Design;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace DrameTec
{
    public class alriLia : System.Web.UI.Page, IAJAX
    {

        /// <summary>
        /// Starts true; set false once a server method has been bound and invoked, and back to true
        /// by UpdateAllPanels, and read through IsUpdateAllPanels.
        /// </summary>
        private bool _updateAllPanels = true;

        internal ArrayList updatePanels = new ArrayList();
        /// <summary>
        /// Created in OnInit on every request that is not an async callback; most members below
        /// dereference it, so they need OnInit to have run first.
        /// </summary>
        private Callback pb1;

        internal Callback InternalPB1
        {
            get
            {
                return pb1;
            }
        }

        /// <summary>
        /// Only the keys matter, since every value added is null: script keys, and hidden fields as
        /// "hiddenfield_" plus the field name. Saved to Session under Request.RawUrl after a full
        /// render and read back in OnInit on callbacks, so a callback can tell what the full page
        /// load already registered.
        /// </summary>
        private Hashtable registeredScripts = new Hashtable();

        /// <summary>
        /// Cache key for the stored view state, always starting with "__viewState_"; a new one is
        /// made on a first GET when EnableCallbackViewState is on, otherwise it comes from the
        /// callback values or the posted form.
        /// </summary>
        private string __viewstateId;
        /// <summary>
        /// Holds the Third slot of a cached Triplet between LoadPageStateFromPersistenceMedium,
        /// which detaches it on callbacks, and SavePageStateToPersistenceMedium, which puts it
        /// back.
        /// </summary>
        private object third;

        internal bool IsScriptRegistered = false;

        /// <summary>
        /// Full copy of the callback values made for UpdatePanel and UpdateAllPanels events before
        /// the extra keys are stripped out, so panel code can still read them.
        /// </summary>
        private Hashtable updatePanelParams;

        /// <summary>
        /// Routed through HandleScriptRegistration with AtStartUp false, so during a callback the
        /// content is added to the head section.
        /// </summary>
        public override void RegisterClientScriptBlock(string key, string script)
        {
            HandleScriptRegistration(key, script, false);
        }

        /// <summary>
        /// Routed with AtStartUp true, so during a callback the content is added to the body
        /// section.
        /// </summary>
        public override void RegisterStartupScript(string key, string script)
        {
            HandleScriptRegistration(key, script, true);
        }

        /// <summary>
        /// On a normal request the field is recorded and rendered as usual; on a callback the value
        /// travels as the response content and a script puts it into the page.
        /// </summary>
        public override void RegisterHiddenField(string hiddenFieldName, string hiddenFieldInitialValue)
        {
            if (!IsCallback)
            {

                // The guard keeps Hashtable.Add from throwing on a name registered twice in one
                // request.
                if (!registeredScripts.ContainsKey("hiddenfield_" + hiddenFieldName))
                {
                    registeredScripts.Add("hiddenfield_" + hiddenFieldName, null);
                }
                ClientScript.RegisterHiddenField(hiddenFieldName, hiddenFieldInitialValue);
            }
            else
            {
                ScriptResponse sr = GetNewScriptResponse(false);
                // The value is sent as response.content, which the scripts below read instead of
                // embedding it in the script text.
                sr.WriteResponse(hiddenFieldInitialValue);
                // The callback branch does not add the key, so only names known from the full page
                // load count: a field "X" registered then has "hiddenfield_X" in the session table
                // and its element is updated, while a new field is created on the client.
                if (!registeredScripts.ContainsKey("hiddenfield_" + hiddenFieldName))
                {
                    sr.WriteScript("ob_post_createHiddenField(\"" + hiddenFieldName + "\", response.content);");
                }
                else
                {
                    sr.WriteScript("try{document.getElementById(\"" + hiddenFieldName + "\").value = response.content;}catch(e){}");
                }
            }
        }

        /// <summary>
        /// Full request: remembers the key and defers to ClientScript. Callback: parses the script
        /// markup into elements and sends them in a script response that adds them to the head or
        /// body on the client.
        /// </summary>
        private void HandleScriptRegistration(string key, string script, bool AtStartUp)
        {
            //  AtStartScript will be used to determine where the script that gets generated on page client side needs to be inserted.
            if (!IsCallback)
            {

                if (!registeredScripts.ContainsKey(key))
                {
                    registeredScripts.Add(key, null);
                }

                if (AtStartUp)
                {
                    ClientScript.RegisterStartupScript(this.GetType(), key, script);
                }
                else
                {
                    ClientScript.RegisterClientScriptBlock(this.GetType(), key, script);
                }
            }
            else
            {
                // Line breaks and tabs are stripped before parsing, so a script made only of
                // whitespace ends up empty and sends nothing.
                script = script.Replace("\r\n", "").Replace("\t", "").Replace("\r", "").Replace("\n", "");

                if (script.Length > 0)
                {
                    // With replace true and no placeholders, res[0] is the text left after
                    // removing the tags and res[1] is the element list; the whole array is written
                    // as the response.
                    object[] res = parseForElements(script, true, false);

                    ArrayList elements = (ArrayList)res[1];

                    // Suppresses a repeat of a known key unless its first element is an inline
                    // script with a body: a key first sent as <script src="a.js"></script> gives
                    // type "t" with an empty body and returns here, while a style or link element
                    // returns as well. Text with no tags is always sent.
                    if (elements.Count > 0 && this.registeredScripts.ContainsKey(key))
                    {
                        object[] e1 = (object[])elements[0];
                        string[] e2 = (string[])e1[1];


                        if (((string)e1[0] != "t") || e2[2].Length == 0)
                        {
                            //  A script with the same key is already registered, so we have nothing to render
                            return;
                        }
                    }

                    // AtStartUp is passed as the keepLast argument of GetNewScriptResponse.
                    ScriptResponse sr = GetNewScriptResponse(AtStartUp);
                    sr.WriteResponse(res);

                    if (AtStartUp)
                    {
                        // req_id is not defined here; it is a name the client code must provide
                        // when it evaluates this script.
                        sr.WriteScript("ob_post_addContentToPageSection(response.content,\"body\",req_id)");
                    }
                    else
                    {
                        sr.WriteScript("ob_post_addContentToPageSection(response.content,\"head\",req_id)");
                    }
                }
            }
        }

        /// <summary>
        /// Decides where view state goes. With a view-state id it is stored in the cache and the id
        /// sent to the client; only full requests also hand it to the base hidden-field storage.
        /// </summary>
        protected override void SavePageStateToPersistenceMedium(object viewState)
        {
            // Callbacks report IsPostBack true through DeterminePostBackMode, so this condition
            // holds only on the first full GET of the page.
            if (EnableCallbackViewState && !IsCallback && !IsPostBack)
            {
                __viewstateId = "__viewState_" + Guid.NewGuid().ToString();
            }

            if (__viewstateId != null && __viewstateId.Length > 0 && viewState != null)
            {
                // Puts back the Third slot detached on load; when both the current and the saved
                // value are lists, the saved entries are appended so both requests' entries are
                // kept.
                if (IsCallback && viewState is Triplet)
                {
                    if (((Triplet)viewState).Third is ArrayList && third is ArrayList)
                    {
                        ((ArrayList)((Triplet)viewState).Third).AddRange((ArrayList)third);
                    }
                    else
                    {
                        ((Triplet)viewState).Third = third;
                    }

                }

                // Absolute expiry DateTime.MaxValue and a zero sliding window mean no time-based
                // expiry; Cache.Add leaves an existing entry untouched, which works here because
                // the load step removed the previous entry under this id.
                Cache.Add(__viewstateId, viewState, null, DateTime.MaxValue, TimeSpan.Zero, System.Web.Caching.CacheItemPriority.Normal, null);
                // Queues the id for the client-side onload script; the save phase runs before
                // Render, so RenderOnLoadScript still emits it, and later requests return it as
                // __VIEWSTATE_ID.
                ExecOnLoad("ob_post_setPageViewStateId(\"" + __viewstateId + "\")");
            }

            // Callbacks keep state only in the cache and render no hidden view-state field.
            if (!IsCallback)
            {
                base.SavePageStateToPersistenceMedium(viewState);
            }
        }

        /// <summary>
        /// Reads the cached state on callbacks, and on postbacks that carry an id; everything else
        /// falls back to the base hidden-field storage.
        /// </summary>
        protected override object LoadPageStateFromPersistenceMedium()
        {
            // A callback without an id, or with an id lacking the prefix, gets null here and
            // restores no view state.
            if (IsCallback || (IsPostBack && __viewstateId != null))
            {

                object viewState = null;

                if (__viewstateId != null && __viewstateId.StartsWith("__viewState_"))
                {
                    viewState = Cache.Get(__viewstateId);
                    if (IsCallback && viewState is Triplet)
                    {
                        // The Third slot is held aside in the field third and cleared from the
                        // restored state; the save step merges it back.
                        third = ((Triplet)viewState).Third;
                        ((Triplet)viewState).Third = null;
                    }
                    // Each cached entry is used once; the save step of the same request stores the
                    // new state under the same id again.
                    Cache.Remove(__viewstateId);
                }

                return viewState;

            }
            return base.LoadPageStateFromPersistenceMedium();
        }

        /// <summary>
        /// Returning the posted form for callbacks makes ASP.NET treat them as postbacks, so
        /// IsPostBack is true and posted control values are processed.
        /// </summary>
        protected override NameValueCollection DeterminePostBackMode()
        {
            if (IsCallback)
            {
                return Request.Form;
            }
            else
            {
                return base.DeterminePostBackMode();
            }
        }

        public Hashtable UpdatePanelParams
        {
            get
            {
                return updatePanelParams;
            }
            set
            {
                updatePanelParams = value;
            }
        }
        /// <summary>
        /// Order matters: the helper is created before the getScript check and the handler wiring,
        /// and the view-state id must be known before ASP.NET loads view state, which happens after
        /// Init.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // When ScriptManagerHelper reports an async callback, only the base initialization
            // runs and pb1 is not created.
            if (new ScriptManagerHelper(this).IsInAsyncCallback)
            {
                base.OnInit(e);
            }
            else
            {
                // Together with Validate this keeps cached output valid only for getScript
                // requests.
                Response.Cache.AddValidationCallback(new HttpCacheValidateHandler(Validate), null);

                // The client registration lists start empty on every request; RegisterScript and
                // its siblings fill them before Render.
                this.ClientManager.Scripts.Clear();
                this.ClientManager.ScriptFiles.Clear();
                this.ClientManager.StyleFiles.Clear();

                pb1 = new Callback(this);

                // A getScript request receives the client script from resources with public
                // caching; Response.End throws ThreadAbortException, so the page lifecycle stops
                // here.
                if (Request.Params["getScript"] != null)
                {
                    Response.ContentType = "text";
                    Response.Cache.SetCacheability(HttpCacheability.Public);
                    Response.Write(pb1.readScriptFromResource());
                    Response.End();
                }

                base.OnInit(e);

                InitializeComponent();


                // The id is removed from the values because LoadCallbackData requires every
                // remaining value to bind to a method parameter.
                if (IsCallback && pb1.Values["__VIEWSTATE_ID"] != null)
                {
                    __viewstateId = pb1.Values["__VIEWSTATE_ID"].ToString();
                    pb1.Values.Remove("__VIEWSTATE_ID");
                }
                else if (IsPostBack && this.Page.Request.Form["__VIEWSTATE_ID"] != null && this.Page.Request.Form["__VIEWSTATE_ID"].StartsWith("__viewState_"))
                {
                    __viewstateId = this.Page.Request.Form["__VIEWSTATE_ID"];

                }

                //Touch ViewState
                if (pb1.Event == "ViewStateTouchCache")
                {
                    SavePageStateToPersistenceMedium(LoadPageStateFromPersistenceMedium());
                    pb1.WriteResponse(true);
                }
                else
                {
                    if (IsCallback)
                    {
                        // Callbacks start from the registrations stored by the last full render of
                        // this URL, or an empty table when there is no session or no entry.
                        registeredScripts = Context.Session != null && Session[Request.RawUrl] != null ? (Hashtable)Session[Request.RawUrl] : new Hashtable();
                    }

                    OnInitUpdateOnPostback();
                }
            }
        }

        /// <summary>
        /// Cache validation handler added in OnInit: requests with a getScript query value may be
        /// served from the output cache, all others are treated as invalid.
        /// </summary>
        public void Validate(HttpContext context, object data, ref HttpValidationStatus status)
        {
            if (context.Request.QueryString["getScript"] != null)
            {
                status = HttpValidationStatus.Valid;
            }
            else
            {
                status = HttpValidationStatus.Invalid;
            }
        }

        /// <summary>
        /// Attaches LoadCallbackData to the page's Load event.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(LoadCallbackData);
        }

        private Control findControlByType(Type type, ControlCollection controls)
        {
            Control res = null;

            for (int i = 0; i < controls.Count; i++)
            {
                Control c1 = controls[i];

                if (type.IsInstanceOfType(c1))
                {
                    res = c1;
                    break;
                }
                else
                {
                    res = findControlByType(type, c1.Controls);

                    if (res != null)
                    {
                        break;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Resolves a colon-separated path such as "grid:btn": a child with ID "grid" is searched
        /// for "btn" below it; failing that, the full id is searched in that child's subtree, and
        /// with up set the search repeats from each naming container above.
        /// </summary>
        private Control myFindControl(System.Web.UI.Control container, string id, bool up)
        {
            Control res = null;

            if (!string.IsNullOrEmpty(id))
            {
                // Search immediate children 
                string[] parts = id.Split(':');
                foreach (System.Web.UI.Control control in container.Controls)
                {
                    if (control.ID == parts[0])
                    {
                        if (parts.Length == 1)
                            res = control;
                        else
                            res = myFindControl(control, string.Join(":", parts, 1, parts.Length - 1), false);
                    }

                    // Search recursively among children 
                    if (res == null)
                        res = myFindControl(control, id, false);

                    if (res != null)
                        break;
                }

                // Search for the parent container
                if (up && res == null && container.NamingContainer != null)
                    return myFindControl(container.NamingContainer, id, up);
            }

            return res;
        }

        /// <summary>
        /// Tries the path search first, then the standard lookup, then the naming containers above
        /// this control in turn, and returns null when all fail.
        /// </summary>
        public override Control FindControl(string id)
        {
            Control res = myFindControl(this, id, true);

            if (res != null)
            {
                return res;
            }
            else
            {
                res = base.FindControl(id);

                if (res != null)
                {
                    return res;
                }
                else
                {
                    for (Control c1 = this.NamingContainer; c1 != null; c1 = c1.NamingContainer)
                    {
                        res = c1.FindControl(id);
                        if (res != null)
                        {
                            return res;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Dispatches a callback: checks the post cookie, finds a public method named by the event
        /// on a control path, the page or the master page, binds posted values to parameters by
        /// name, invokes it and writes a non-null result back. Failures are reported to the client
        /// through ThrowException rather than thrown.
        /// </summary>
        private void LoadCallbackData(object sender, System.EventArgs e)
        {
            try
            {
                if (new ScriptManagerHelper(this).IsInAsyncCallback)
                {
                    return;
                }
                // A request without an event name is an ordinary page request and gets no
                // dispatch.
                if (pb1.Event == null || pb1.Event.Length == 0)
                {
                    return;
                }

                // Chooses the suffix for the cookie and header names: the panel id for
                // UpdatePanel, else the CSRFCheck value for non-form callbacks, which is removed
                // so it is not taken as a method parameter; otherwise the suffix stays empty.
                string cookieId = "";

                if (pb1.Event == "UpdatePanel" && pb1.Values.Contains("panelId"))
                {
                    cookieId = pb1.Values["panelId"].ToString();
                }
                else if (!IsFormPost && pb1.Values["CSRFCheck"] != null)
                {
                    cookieId = pb1.Values["CSRFCheck"].ToString();
                    pb1.Values.Remove("CSRFCheck");
                }
                // With AllowCSRFCheck on, header "OBPostCookie" plus the suffix must equal the
                // cookie of the same name; for panel "p1" both are "OBPostCookiep1", and a missing
                // header compares as "NoHeaderCookieAvailable".
                if (this.AllowCSRFCheck && !PostCookie(cookieId).Equals(Request.Cookies["OBPostCookie" + cookieId].Value))
                {
                    throw new CSRFException();
                }

                bool methodExists = false;
                bool validParams = false;


                // OnInitUpdateOnPostback has already invoked this event during OnInit, so with
                // values present it is marked as handled here.
                if (pb1.Event == "UpdatePanelOnPostback" && pb1.Values.Count > 0)
                {
                    methodExists = true;
                    validParams = true;
                }

                // All values are kept in UpdatePanelParams, then only panelId and containerId
                // remain: values {panelId, containerId, page} leave two names, which bind to
                // UpdatePanel(string panelId, string containerId).
                if (pb1.Event == "UpdatePanel" || pb1.Event == "UpdateAllPanels")
                {
                    //Keep the updatepanel params
                    UpdatePanelParams = new Hashtable(pb1.Values);

                    //Remove parameters specified for the updatepanel
                    foreach (string key in UpdatePanelParams.Keys)
                    {
                        if (key != "panelId" && key != "containerId")
                        {
                            pb1.Values.Remove(key);
                        }
                    }
                }



                // An event such as "grid:row:Save" finds control "grid", then "row" inside it, and
                // leaves "Save" as the method name; a leading colon gives index 0 and skips this
                // branch.
                if (pb1.Event.IndexOf(":") > 0)
                {
                    string controlName = pb1.Event.Substring(0, pb1.Event.IndexOf(":"));

                    string controlEvent = pb1.Event.Substring(pb1.Event.IndexOf(":") + 1);
                    Control c = FindControl(controlName);
                    while (c != null && controlEvent.IndexOf(":") > 0)
                    {
                        controlName = controlEvent.Substring(0, controlEvent.IndexOf(":"));
                        controlEvent = controlEvent.Substring(controlEvent.IndexOf(":") + 1);
                        c = c.FindControl(controlName);
                    }


                    Type t = null;
                    if (c != null)
                    {
                        t = c.GetType();
                    }

                    if (t != null)
                    {
                        System.Reflection.MethodInfo[] method = t.GetMethods();

                        for (int i = 0; i < method.Length; i++)
                        {
                            // Only the methods that the page's own controls declare, none of ASP.NET's or the runtime's
                            if (method[i].Name == controlEvent && method[i].DeclaringType.Assembly != typeof(Control).Assembly && method[i].DeclaringType.Assembly != typeof(object).Assembly)
                            {
                                methodExists = true;

                                System.Reflection.ParameterInfo[] param = method[i].GetParameters();
                                object[] parms = new object[param.Length];

                                // A method may have more parameters than posted values; parameters
                                // without a value keep null in the argument array.
                                if (param.Length >= pb1.Values.Count)
                                {
                                    int parmCount = 0;
                                    for (int j = 0; j < param.Length; j++)
                                    {
                                        if (pb1.Values.Contains(param[j].Name))
                                        {
                                            try
                                            {
                                                // Binding order: null for an object parameter stays
                                                // null, an interface parameter takes the raw value,
                                                // then the value's own TypeConverter is tried, then
                                                // Convert.ChangeType; a string "5" for an int
                                                // parameter goes to Convert.ChangeType and becomes
                                                // 5. A null value for any other type ends in the
                                                // cast error below.
                                                if (pb1.Values[param[j].Name] == null && param[j].ParameterType == typeof(object))
                                                {
                                                    parms[j] = null;
                                                }
                                                else
                                                {
                                                    TypeConverter converter = TypeDescriptor.GetConverter(pb1.Values[param[j].Name].GetType());

                                                    if (param[j].ParameterType.IsInterface)
                                                    {
                                                        parms[j] = pb1.Values[param[j].Name];
                                                    }
                                                    else
                                                    {
                                                        if (converter.CanConvertTo(param[j].ParameterType))
                                                        {
                                                            parms[j] = converter.ConvertTo(pb1.Values[param[j].Name], param[j].ParameterType);
                                                        }
                                                        else
                                                        {
                                                            parms[j] = Convert.ChangeType(pb1.Values[param[j].Name], param[j].ParameterType);
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Any binding failure becomes an
                                                // InvalidCastException naming the parameter and its
                                                // expected type; the message holds the characters
                                                // \r\n as text, not a line break.
                                                throw new InvalidCastException(ex.Message + " \\r\\nParameter '" + param[j].Name + "' should be " + param[j].ParameterType.Name + ".");
                                            }
                                            parmCount++;
                                        }
                                    }


                                    // Every posted value must match a parameter name: values {a,
                                    // b} invoke Save(a, b, c) with c null, while Save(a) is
                                    // skipped because it has fewer parameters than values, and the
                                    // loop moves on to the next overload.
                                    if (parmCount == pb1.Values.Count)
                                    {
                                        validParams = true;
                                        _updateAllPanels = false;

                                        object res = null;
                                        // Exceptions thrown inside the invoked method arrive as
                                        // TargetInvocationException and are handled by the catch
                                        // below.
                                        res = method[i].Invoke(c, parms);

                                        // A void method or a null result writes nothing to the
                                        // callback response.
                                        if (res == null)
                                        {
                                            break;
                                        }

                                        pb1.Write(res);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // Reached when no method was found through a control path; the page's own public
                // methods are searched next with the same binding rules.
                if (!methodExists)
                {
                    System.Reflection.MethodInfo[] method = this.GetType().GetMethods();

                    for (int i = 0; i < method.Length; i++)
                    {
                        if (method[i].Name == pb1.Event)
                        {
                            methodExists = true;

                            System.Reflection.ParameterInfo[] param = method[i].GetParameters();
                            object[] parms = new object[param.Length];

                            if (param.Length >= pb1.Values.Count)
                            {
                                int parmCount = 0;
                                for (int j = 0; j < param.Length; j++)
                                {
                                    if (pb1.Values.Contains(param[j].Name))
                                    {
                                        try
                                        {
                                            if (pb1.Values[param[j].Name] == null && param[j].ParameterType == typeof(object))
                                            {
                                                parms[j] = null;
                                            }
                                            else
                                            {
                                                TypeConverter converter = TypeDescriptor.GetConverter(pb1.Values[param[j].Name].GetType());

                                                if (param[j].ParameterType.IsInterface)
                                                {
                                                    parms[j] = pb1.Values[param[j].Name];
                                                }
                                                else
                                                {
                                                    if (converter.CanConvertTo(param[j].ParameterType))
                                                    {
                                                        parms[j] = converter.ConvertTo(pb1.Values[param[j].Name], param[j].ParameterType);
                                                    }
                                                    else
                                                    {
                                                        parms[j] = Convert.ChangeType(pb1.Values[param[j].Name], param[j].ParameterType);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            throw new InvalidCastException(ex.Message + " \\r\\nParameter '" + param[j].Name + "' should be " + param[j].ParameterType.Name + ".");
                                        }
                                        parmCount++;
                                    }
                                }

                                if (parmCount == pb1.Values.Count)
                                {
                                    validParams = true;
                                    _updateAllPanels = false;

                                    object res = null;

                                    // InvokeMember lets the default binder choose among the public
                                    // methods with this name using the built argument array.
                                    res = this.GetType().InvokeMember(pb1.Event, BindingFlags.InvokeMethod, null, this, parms);

                                    if (res == null)
                                    {
                                        break;
                                    }

                                    pb1.Write(res);
                                    break;
                                }
                            }
                        }
                    }
                }
                // Last fallback: the master page's public methods, when the page has a master.
                if (!methodExists)
                {
                    if (Master != null)
                    {
                        MethodInfo[] method = this.Master.GetType().GetMethods();

                        for (int i = 0; i < method.Length; i++)
                        {
                            if (method[i].Name == pb1.Event)
                            {
                                methodExists = true;

                                System.Reflection.ParameterInfo[] param = method[i].GetParameters();
                                object[] parms = new object[param.Length];

                                if (param.Length >= pb1.Values.Count)
                                {
                                    int parmCount = 0;
                                    for (int j = 0; j < param.Length; j++)
                                    {
                                        if (pb1.Values.Contains(param[j].Name))
                                        {
                                            try
                                            {
                                                if (pb1.Values[param[j].Name] == null && param[j].ParameterType == typeof(object))
                                                {
                                                    parms[j] = null;
                                                }
                                                else
                                                {
                                                    TypeConverter converter = TypeDescriptor.GetConverter(pb1.Values[param[j].Name].GetType());

                                                    if (param[j].ParameterType.IsInterface)
                                                    {
                                                        parms[j] = pb1.Values[param[j].Name];
                                                    }
                                                    else
                                                    {
                                                        if (converter.CanConvertTo(param[j].ParameterType))
                                                        {
                                                            parms[j] = converter.ConvertTo(pb1.Values[param[j].Name], param[j].ParameterType);
                                                        }
                                                        else
                                                        {
                                                            parms[j] = Convert.ChangeType(pb1.Values[param[j].Name], param[j].ParameterType);
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                throw new InvalidCastException(ex.Message + " \\r\\nParameter '" + param[j].Name + "' should be " + param[j].ParameterType.Name + ".");
                                            }
                                            parmCount++;
                                        }
                                    }

                                    if (parmCount == pb1.Values.Count)
                                    {
                                        validParams = true;
                                        _updateAllPanels = false;

                                        object res = null;
                                        res = this.Master.GetType().InvokeMember(pb1.Event, BindingFlags.InvokeMethod, null, this.Master, parms);

                                        if (res == null)
                                        {
                                            break;
                                        }

                                        pb1.Write(res);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (!methodExists)
                    {
                        // No method of that name exists on the control path, the page or the
                        // master page.
                        throw new NotImplementedException("Could not find a method named '" + pb1.Event + "'.");
                    }
                }
                if (!validParams)
                {
                    // A method was found but no overload accepted the posted value names.
                    throw new NotImplementedException("Could not find a method named '" + pb1.Event + "' with the specified parameters.");
                }
            }
            catch (NotImplementedException ex)
            {
                // Each failure is sent to the client as an exception type name and message instead
                // of propagating.
                ThrowException("ServerMethodNotImplemented", ex.Message);
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                // A ThreadAbortException, as Response.End raises inside the invoked method, is not
                // reported back.
                if (ex.InnerException.GetType().Name != "ThreadAbortException")
                {
                    ThrowException(ex.InnerException.GetType().Name, ex.InnerException.Message);
                }
            }
            catch (CSRFException)
            {
                ThrowException("CSRFException", "Invalid Callback! CSRF Attack!");
            }
            catch (Exception ex)
            {
                ThrowException(ex);
            }





        }

        /// <summary>
        /// Allows you to finish the response and thus close your HTTP (AJAX) connection.
        /// </summary>
        public void EndResponse()
        {
            if (!IsCallback)
            {
                Response.End();
            }
            else
            {
                pb1.WriteResponse(true);
            }
        }

        /// <summary>
        /// Redirects the client browser to a new URL.
        /// </summary>
        /// <param name="url"></param>
        public void Redirect(string url)
        {
            Redirect(url, false);
        }
        /// <summary>
        /// Redirects the client browser to a new URL. Also, there is an option to specify if the current response should be ended.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="endResponse"></param>
        public void Redirect(string url, bool endResponse)
        {
            // On a callback the pending script responses are dropped and the URL becomes the
            // response content, which the client script assigns to document.location.
            if (!IsCallback)
            {
                Response.Redirect(url, endResponse);
            }
            else
            {
                pb1.ClearScriptResponses();
                pb1.GetNewScriptResponse(false);
                pb1.GetNewScriptResponse(false);
                pb1.Write(url);
                pb1.WriteScriptOnBeforeLoad("document.location.href=response.content;response.allowReturn=false;");
                if (endResponse)
                {
                    pb1.WriteResponse(true);
                }
            }
        }

        /// <summary>
        /// Wraps all registered inline scripts into one client function, each followed by ";", so
        /// Scripts holding "x()" and "y()" give window.ob_ScriptToRegister = function(){x();y();};
        /// each script and style file becomes an ob_post.register_script or register_style call.
        /// </summary>
        private void RegisterCustomScripts()
        {
            string scripts = "window.ob_ScriptToRegister = function(){";

            foreach (string script in this.ClientManager.Scripts.Values)
            {
                scripts += script + ";";
            }

            scripts += "}";
            ExecOnLoad(scripts);
            if (this.ClientManager.ScriptFiles.Values.Count > 0)
            {
                foreach (string key in this.ClientManager.ScriptFiles.Keys)
                {
                    ExecOnLoad("ob_post.register_script('" + key + "', '" + this.ClientManager.ScriptFiles[key].ToString() + "');");
                }
            }

            if (this.ClientManager.StyleFiles.Values.Count > 0)
            {
                foreach (string key in this.ClientManager.StyleFiles.Keys)
                {
                    ExecOnLoad("ob_post.register_style('" + key + "', '" + this.ClientManager.StyleFiles[key].ToString() + "');");
                }
            }

        }

        /// <summary>
        /// Async callbacks render as usual. Callbacks render the page, then queue the custom
        /// scripts and write the callback output; full requests put the client script into the head
        /// or placeholder before the page renders and add the onload script after it.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            if (new ScriptManagerHelper(this).IsInAsyncCallback)
            {
                base.Render(writer);
            }
            else
            {
                if (IsCallback)
                {
                    base.Render(writer);
                    RegisterCustomScripts();
                    if (IsCallback)
                    {
                        pb1.RenderControl(writer);
                    }
                }
                else
                {
                    // Render Javascript
                    StringWriter sw = new StringWriter();
                    HtmlTextWriter tw = new HtmlTextWriter(sw);
                    string head = "";

                    if (!IsCallback)
                    {
                        // The helper's markup is rendered to a string first so it can go into the
                        // head or placeholder before the page itself renders.
                        pb1.RenderControl(tw);
                        tw.Flush();

                        head = sw.ToString();

                        // Restore html writer (to deal with this.Page.ClientScript.RegisterStartupScript...)
                        sw = new StringWriter();
                        tw = new HtmlTextWriter(sw);
                    }

                    // Inject scripts
                    if (ScriptPlaceHolder == null)
                    {
                        // Without a placeholder the script markup is added to Page.Header wrapped
                        // in an "AJAXPageScript" element; Header is null when the head lacks
                        // runat="server", and that NullReferenceException becomes the explanatory
                        // error below.
                        if (head != "")
                        {
                            HtmlGenericControl gen = new HtmlGenericControl("AJAXPageScript");
                            gen.InnerHtml = head;

                            try
                            {
                                this.Page.Header.Controls.Add(gen);
                            }
                            catch (System.NullReferenceException)
                            {
                                throw new Exception("Add the runat=\"server\" attribute to your head section: <head runat=\"server\">");
                            }
                        }
                    }
                    else
                    {
                        // A placeholder receives the markup in place of the head injection.
                        ScriptPlaceHolder.Text = head;
                    }

                    // Must be after head injection
                    base.Render(writer);

                    // Scripts queued with ExecOnLoad up to here, including the view-state id, are
                    // written after the page markup by RenderOnLoadScript.
                    RegisterCustomScripts();

                    pb1.RenderOnLoadScript(writer);

                    if (Context.Session != null)
                    {
                        // Stores this load's registrations so later callbacks to the same raw URL
                        // skip keys already on the page.
                        Session[Request.RawUrl] = registeredScripts;
                    }
                }
            }
        }

        /// <summary>
        /// Finds script and style elements with bodies and link tags and returns the content plus a
        /// list of [code, attributes]: "t" [language, src, body], "s" [type, media, title, body],
        /// "l" [type, rel, title, href, display]; a missing attribute is "". For &lt;script
        /// src="a.js"&gt;&lt;/script&gt; the entry is ["t", ["", "a.js", ""]].
        /// </summary>
        public object[] parseForElements(string content, bool replace, bool addPlaceHolders)
        {
            ArrayList objs = new ArrayList();

            // The closing tag must name the same element as the opening tag; link tags match
            // without a closing tag.
            Regex r = new Regex("((?<head><(?<type>((script)|(style)))[^>]*?>)(?<content>.*?)</\\2>)|(?<head><(?<type>link)[^>]*?>)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            MatchCollection mc = r.Matches(content);
            foreach (Match m in mc)
            {
                switch (m.Groups["type"].Value.ToLower().Trim())
                {
                    case "script":
                        string script = m.Groups["content"].Value;
                        string scriptSrc = (new Regex("src\\s*?=\\s*?((\"|')?)(?<value>[^\\1>]+?)(\\1)(\\s|>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Match(m.Groups["head"].Value).Groups["value"].Value;
                        string language = (new Regex("language\\s*?=\\s*?((\"|')?)(?<value>[^\\1>]+?)(\\1)(\\s|>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Match(m.Groups["head"].Value).Groups["value"].Value;
                        objs.Add(new object[] { "t", new string[] { language, scriptSrc, script } });
                        break;
                    case "style":
                        string style = m.Groups["content"].Value;
                        string type = (new Regex("type\\s*?=\\s*?((\"|')?)(?<value>[^\\1>]+?)(\\1)(\\s|>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Match(m.Groups["head"].Value).Groups["value"].Value;
                        string media = (new Regex("media\\s*?=\\s*?((\"|')?)(?<value>[^\\1>]+?)(\\1)(\\s|>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Match(m.Groups["head"].Value).Groups["value"].Value;
                        string styletitle = (new Regex("title\\s*?=\\s*?((\"|')?)(?<value>[^\\1>]+?)(\\1)(\\s|>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Match(m.Groups["head"].Value).Groups["value"].Value;


                        objs.Add(new object[] { "s", new string[] { type, media, styletitle, style } });

                        break;
                    case "link":

                        string ltype = (new Regex("type\\s*?=\\s*?((\"|')?)(?<value>[^\\1>]+?)(\\1)(\\s|>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Match(m.Groups["head"].Value).Groups["value"].Value;
                        string lrel = (new Regex("rel\\s*?=\\s*?((\"|')?)(?<value>[^\\1>]+?)(\\1)(\\s|>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Match(m.Groups["head"].Value).Groups["value"].Value;
                        string ltitle = (new Regex("title\\s*?=\\s*?((\"|')?)(?<value>[^\\1>]+?)(\\1)(\\s|>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Match(m.Groups["head"].Value).Groups["value"].Value;
                        string lhref = (new Regex("href\\s*?=\\s*?((\"|')?)(?<value>[^\\1>]+?)(\\1)(\\s|>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Match(m.Groups["head"].Value).Groups["value"].Value;
                        string ldisplay = (new Regex("display\\s*?=\\s*?((\"|')?)(?<value>[^\\1>]+?)(\\1)(\\s|>)", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Match(m.Groups["head"].Value).Groups["value"].Value;


                        objs.Add(new object[] { "l", new string[] { ltype, lrel, ltitle, lhref, ldisplay } });
                        break;

                }
            }


            if (replace)
            {
                // With replace set, matched tags are removed or, with addPlaceHolders, replaced by
                // a span named after the element, so a style element becomes <span
                // id="obpb_style"></span>.
                content = r.Replace(content, addPlaceHolders ? "<span id=\"obpb_${type}\"></span>" : "");
            }

            return new object[] { content, objs };
        }
        /// <summary>
        /// Executes the script code BEFORE the document is loaded.
        /// </summary>
        /// <param name="script"></param>
        public void ExecBeforeLoad(string script)
        {
            pb1.WriteScriptOnBeforeLoad(script);
        }
        /// <summary>
        /// Executes the script code AFTER the document is loaded.
        /// </summary>
        /// <param name="script"></param>
        public void ExecOnLoad(string script)
        {
            pb1.WriteScriptOnLoad(script, true);
        }
        /// <summary>
        /// Gets a new ScriptResponse object and optionally specifies if all the response objects, created prior to this one, should be kept.
        /// </summary>
        /// <param name="keepLast"></param>
        /// <returns></returns>
        public ScriptResponse GetNewScriptResponse(bool keepLast)
        {
            return pb1.GetNewScriptResponse(keepLast);
        }

        /// <summary>
        /// Double quotes are escaped before the message reaches the helper.
        /// </summary>
        private void ThrowException(string ExceptionType, string ExceptionMessage)
        {
            pb1.ThrowException(ExceptionType, ExceptionMessage.Replace("\"", "\\\""));
        }
        private void ThrowException(Exception ex)
        {
            pb1.ThrowException(ex.GetType().Name, ex.Message.Replace("\"", "\\\""));
        }

        Literal _scriptPlaceHolder;

        public Literal ScriptPlaceHolder
        {
            get
            {
                return _scriptPlaceHolder;
            }
            set
            {
                _scriptPlaceHolder = value;
            }
        }


        /// <summary>
        /// Stored in view state; 120000 ms, two minutes, when never set.
        /// </summary>
        public int RequestTimeoutMilliseconds
        {
            get
            {
                object o = this.ViewState["RequestTimeoutMilliseconds"];
                return (o == null) ? 120000 : (int)this.ViewState["RequestTimeoutMilliseconds"];
            }
            set
            {
                this.ViewState["RequestTimeoutMilliseconds"] = value;
            }
        }
        /// <summary>
        /// Specifies if the current request for the page is normal or which is called via Client Callback.
        /// </summary>
        public bool IsCallback
        {
            get
            {
                // The value must be exactly "true"; requests without the header are full page
                // requests.
                return Request.Headers["OBPostReq"] != null && Request.Headers["OBPostReq"] == "true";
            }
        }

        /// <summary>
        /// View-state backed flag, off by default; LoadCallbackData checks the post cookie only
        /// when it is on.
        /// </summary>
        public bool AllowCSRFCheck
        {
            get
            {
                object o = this.ViewState["AllowCSRFCheck"];
                return (o == null) ? false : (bool)this.ViewState["AllowCSRFCheck"];
            }
            set
            {
                this.ViewState["AllowCSRFCheck"] = value;
            }
        }

        /// <summary>
        /// Specifies if all the panels are updated, including the one that called the server-side method (by using the UpdateAllPanels() method).
        /// </summary>
        public bool IsUpdateAllPanels
        {
            get
            {
                return _updateAllPanels;
            }
        }

        /// <summary>
        /// Specifies if the current request for the page is a Synchrone call.
        /// </summary>
        public bool IsSyncCallback
        {
            get
            {
                return Request.Headers["OBPostSync"] != null && Request.Headers["OBPostSync"] == "true";
            }
        }
        /// <summary>
        /// Specifies if the current request for the page is a normal form post.
        /// </summary>
        public bool IsFormPost
        {
            get
            {
                return Request.Headers["OBPostFormReq"] != null && Request.Headers["OBPostFormReq"] == "true";
            }
        }
        /// <summary>
        /// Gets the POST cookie, called to verify the authenticity of the sender. 
        /// </summary>
        /// <param name="nameAddOn">Specifies which cookie for what panel is expected</param>
        /// <returns></returns>
        public string PostCookie(string nameAddOn)
        {
            // Never returns null: a missing header gives a fixed string, so the Equals call in
            // LoadCallbackData has an object to call on.
            if (Request.Headers["OBPostCookie" + nameAddOn] == null)
            {
                return "NoHeaderCookieAvailable";
            }
            else
            {
                return Request.Headers["OBPostCookie" + nameAddOn];
            }
        }
        /// <summary>
        /// Specifies, if the current request for the page is a Form Callback, which panel it applies to
        /// </summary>
        public string PostFormCallbackPanelId
        {
            get
            {
                // Request's indexer searches query string, form, cookies and server variables for
                // the panel id.
                if (this.Page.Request["ob_post_callbackPanelId"] == null)
                {
                    return null;
                }
                else
                {
                    return this.Page.Request["ob_post_callbackPanelId"].ToString();
                }
            }
        }

        /// <summary>
        /// Specifies if the currect page session is expired.
        /// </summary>
        public bool SessionIsExpired
        {
            get
            {
                // A session counts as expired when ASP.NET has just created a new one while the
                // request still sent a cookie header containing the session cookie name, meaning
                // the browser's earlier session is gone.
                bool res = false;
                if (this.Context.Session != null)
                {
                    if (this.Session.IsNewSession)
                    {
                        string cookieHeader = Request.Headers["Cookie"];
                        if (cookieHeader != null)
                        {
                            if (cookieHeader.IndexOf(SessionCookieName) >= 0)
                            {
                                res = true;
                            }
                        }
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// Specifies the name of the cookie that stores the session Id.
        /// </summary>
        public string SessionCookieName
        {
            get
            {
                object o = this.ViewState["SessionCookieName"];
                // Defaults to "ASP.NET_SessionId" when no other name is stored.
                return (o == null) ? "ASP.NET_SessionId" : (string)this.ViewState["SessionCookieName"];
            }
            set
            {
                this.ViewState["SessionCookieName"] = value;
            }
        }

        public bool EnableCallbackViewState
        {
            get
            {
                object o = this.ViewState["EnableCallbackViewState"];
                // Off by default; when on, a first GET gets a new cache id for its view state in
                // SavePageStateToPersistenceMedium.
                return (o == null) ? false : (bool)this.ViewState["EnableCallbackViewState"];
            }
            set
            {
                this.ViewState["EnableCallbackViewState"] = value;
            }
        }

        public bool EnableSessionKeepAlive
        {
            get
            {
                object o = this.ViewState["EnableSessionKeepAlive"];
                return (o == null) ? false : (bool)this.ViewState["EnableSessionKeepAlive"];
            }
            set
            {
                this.ViewState["EnableSessionKeepAlive"] = value;
            }
        }
        /// <summary>
        /// Gets or sets the ThrowExceptionsAtClient property. This property specifies whether exceptions should be thrown at client side if there are errors.
        /// </summary>
        [DefaultValue(false)]
        [Description("Specifies whether exceptions should be thrown at client side if there are errors.")]
        public bool ThrowExceptionsAtClient
        {
            get
            {
                object o = this.ViewState["ThrowExceptionsAtClient"];
                return (o == null) ? false : (bool)(o);
            }

            set
            {
                this.ViewState["ThrowExceptionsAtClient"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the ShowErrorsAtClient property. This property specifies whether alerts should be shown at client side if there are errors.
        /// </summary>
        [DefaultValue(true)]
        [Description("Specifies whether alerts should be shown at client side if there are errors.")]
        public bool ShowErrorsAtClient
        {
            get
            {
                object o = this.ViewState["ShowErrorsAtClient"];
                return (o == null) ? true : (bool)(o);
            }

            set
            {
                this.ViewState["ShowErrorsAtClient"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the ServerFileName property. This property specifies the default page to send data to if none specified as argument to ob_post.post method.
        /// </summary>
        [Description("The default page to send data to if none specified as argument to ob_post.post method.")]
        public string ServerFileName
        {
            // When unset, returns the raw URL from the file name on: Path "/app/Page.aspx" and raw
            // URL "/app/Page.aspx?x=1" give "Page.aspx?x=1". If the file name is not in the raw
            // URL, Substring throws and the catch uses the path plus the query string; quotes
            // become %22.
            get
            {

                string value = (string)this.ViewState["ServerFileName"];

                if (value == null)
                {
                    string rp = "";

                    try
                    {
                        rp = Request.RawUrl.Substring(Request.RawUrl.IndexOf(Request.Path.Substring(Request.Path.LastIndexOf("/") + 1)));
                    }
                    catch
                    {
                        rp = ServerFileNameNoParams;

                        if (Request.QueryString.Count > 0)
                        {
                            rp += "?" + Request.QueryString.ToString();
                        }
                    }

                    return rp.Replace("\"", "%22");
                }

                return value;
            }
            set
            {
                this.ViewState["ServerFileName"] = value;
            }
        }

        /// <summary>
        /// Request.Path, or the type name plus ".aspx" if reading the path fails.
        /// </summary>
        internal string ServerFileNameNoParams
        {
            get
            {
                try
                {
                    return Request.Path;
                }
                catch
                {
                    return this.GetType().Name + ".aspx";
                }
            }
        }

        /// <summary>
        /// Gets the version of the component.
        /// </summary>
        [Browsable(false)]
        public string ComponentVersion
        {
            get
            {
                return "1." + Constants.version_year + "." + Constants.version_month + "." + Constants.version_number;
            }
        }
        /// <summary>
        /// Lets you know if the page contains at least one server-side form.
        /// </summary>
        public bool ContainsServerForm
        {
            // Checks only the page's direct children, so a form nested inside another control is
            // not counted.
            get
            {
                bool res = false;
                foreach (Control c1 in this.Controls)
                {
                    if (c1 is System.Web.UI.HtmlControls.HtmlForm)
                    {
                        res = true;
                        break;
                    }
                }
                return res;

            }
        }

        /// <summary>
        /// Allows you to update content within CallbackPanel control
        /// </summary>
        /// <param name="panelId">Specifies the id of the CallbackPanel control to update.</param>
        public void UpdatePanel(string panelId)
        {
            CallbackPanel panel = FindPanel(panelId, this);
            if (panel != null)
            {
                panel.Update();
            }
        }

        /// <summary>
        /// Allows you to update content within CallbackPanel control
        /// </summary>
        /// <param name="panelId">Specifies the id of the CallbackPanel control to update.</param>
        public void UpdatePanel(string panelId, string containerId)
        {
            CallbackPanel panel = FindPanel(panelId, this);
            if (panel != null)
            {
                panel.UpdateIn(containerId);
            }
        }


        /// <summary>
        /// Sets the flag and calls Update on every CallbackPanel in the tree, including panels
        /// nested inside other panels.
        /// </summary>
        public void UpdateAllPanels()
        {
            _updateAllPanels = true;
            UpdatePanelsInContainer(this);
        }

        private void UpdatePanelsInContainer(Control container)
        {
            foreach (Control c in container.Controls)
            {
                if (c is CallbackPanel)
                {
                    ((CallbackPanel)c).Update();
                }
                UpdatePanelsInContainer(c);
            }

        }

        /// <summary>
        /// Depth-first search matching either ID or ClientID; the first hit in document order wins,
        /// and null means no match.
        /// </summary>
        private CallbackPanel FindPanel(string panelId, Control container)
        {
            CallbackPanel res = null;

            foreach (Control c in container.Controls)
            {
                if (c is CallbackPanel)
                {
                    if (c.ID == panelId || c.ClientID == panelId)
                    {
                        return (CallbackPanel)c;
                    }
                }

                res = FindPanel(panelId, c);
                if (res != null)
                {
                    return res;
                }
            }

            return null;
        }
        /// <summary>
        /// Shows the alert.
        /// </summary>
        /// <param name="text">Specifies the text which to display within the alert box.</param>
        public void ShowAlert(string text)
        {
            // Only double quotes are escaped before the text goes into the alert call.
            pb1.WriteScriptOnBeforeLoad("alert(\"" + text.Replace("\"", "\\\"") + "\")");
        }

        public void SetValue(string controlId, string value)
        {
            // Quotes are removed from the id but escaped in the value.
            pb1.WriteScriptOnBeforeLoad("ob_post_setValue(\"" + controlId.Replace("\"", "") + "\", \"" + value.Replace("\"", "\\\"") + "\")");
        }

        public void OpenWindow(string url)
        {

            OpenWindow(url, null, null, null);

        }

        public void OpenWindow(object url, object name)
        {

            OpenWindow(url, name, null, null);

        }

        public void OpenWindow(object url, object name, object extraOptions)
        {

            OpenWindow(url, name, extraOptions, null);

        }

        /// <summary>
        /// Builds the window.open arguments with quotes removed: ("a.htm", "w", null, true) gives
        /// "a.htm", "w", "", true; replaceHistory is added only when it is a bool, and an alert
        /// appears when the window cannot be opened.
        /// </summary>
        public void OpenWindow(object url, object name, object extraOptions, object replaceHistory)
        {
            string window = "\"" + ((url != null) ? url.ToString().Replace("\"", "") : "") + "\", ";
            window += "\"" + ((name != null && name.ToString().Length > 0) ? name.ToString().Replace("\"", "") : "") + "\", ";
            window += "\"" + ((extraOptions != null && extraOptions.ToString().Length > 0) ? extraOptions.ToString().Replace("\"", "") : "") + "\"";
            window += (replaceHistory != null && replaceHistory is bool) ? ", " + replaceHistory.ToString().ToLower() + "" : "";

            pb1.WriteScriptOnBeforeLoad("var win=window.open(" + window + ");if(win!=null){try{win.focus();}catch(e){}}else alert(\"The window could not be opened. If you have any pop-up blocker active, try deactivating it.\");");
        }

        public void ShowConfirmationDialog(string text, string methodToCall)
        {
            ShowConfirmationDialog(text, methodToCall, new Hashtable());
        }

        /// <summary>
        /// Shows the comfirma dialog.
        /// </summary>
        /// <param name="text">Text to display within the confirm box.</param>
        /// <param name="methodToCall">Method name to call after the confirm button is clicked.</param>
        /// <param name="extraParameters">The list of parameters that will be sent to the method afterwards.</param>
        public void ShowConfirmationDialog(string text, string methodToCall, Hashtable extraParameters)
        {
            // The extra parameters travel as response.content and are re-posted one by one with
            // the confirm result under the name "response".
            pb1.Write(extraParameters);

            // Backslashes are escaped first so the later escapes are not doubled; the confirm
            // result and parameters are posted to methodToCall, and allowReturn is set false.
            pb1.WriteScriptOnBeforeLoad("ob_post.AddParam(\"response\", window.confirm(\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"));for(key in response.content){ob_post.AddParam(key, response.content[key])};ob_post.post(null, \"" + methodToCall.Replace("\"", "") + "\", response.funcToExec);response.allowReturn=false;");

            // Ends the response so nothing else is written after the dialog script.
            EndResponse();
        }

        public void CreateTimer(string id, string functionToCall, int interval)
        {
            string script = "ob_post_createTimer(\"" + id.Replace("\"", "\\\"") + "\",\"" + functionToCall.Replace("\"", "\\\"") + "\", " + interval + ")";

            // During a callback the timer script runs before the response loads; on a full page it
            // runs after the document loads.
            if (IsCallback)
            {
                ExecBeforeLoad(script);
            }
            else
            {
                ExecOnLoad(script);
            }
        }

        public void CreateTimer(string id, string serverFunctionToCall, string clientFunctionToCall, int interval)
        {

            // A null client function becomes an empty function, so the generated post call always
            // has a callback argument.
            if (clientFunctionToCall == null)
            {
                clientFunctionToCall = "function(){}";
            }
            // The server function name sits inside single quotes inside a double-quoted string, so
            // both quote kinds are escaped.
            string script = "ob_post_createTimer(\"" + id.Replace("\"", "\\\"") + "\",\"ob_post.post(null, '" + serverFunctionToCall.Replace("\"", "\\\"").Replace("'", "\\'") + "',"
               + clientFunctionToCall.Replace("\"", "\\\"")
               + ")\", " + interval + ")";

            if (IsCallback)
            {
                ExecBeforeLoad(script);
            }
            else
            {
                ExecOnLoad(script);
            }
        }

        public void CancelTimer(string id)
        {
            // Cancels by the same id given to CreateTimer, with the same before-load or onload
            // placement.
            string script = "ob_post_cancelTimer(\"" + id.Replace("\"", "\\\"") + "\")";
            if (IsCallback)
            {
                ExecBeforeLoad(script);
            }
            else
            {
                ExecOnLoad(script);
            }
        }

        /// <summary>
        /// Called through OnInitUpdateOnPostback with the panel id posted as
        /// ob_post_callbackPanelId.
        /// </summary>
        public void UpdatePanelOnPostback(string callbackPanelId)
        {
            UpdatePanel(callbackPanelId);
        }


        /// <summary>
        /// Runs in OnInit, before Load, when the event is UpdatePanelOnPostback, and invokes the
        /// public method of that name with the posted panel id as its single argument.
        /// </summary>
        private void OnInitUpdateOnPostback()
        {
            if (pb1.Event == "UpdatePanelOnPostback")
            {
                object[] pe = new object[1];
                pe[0] = PostFormCallbackPanelId;

                object res = null;

                res = this.GetType().InvokeMember(pb1.Event, BindingFlags.InvokeMethod, null, this, pe);

                if (res != null)
                {
                    pb1.Write(res);
                }
            }
        }

        ClientManager _ClientManager;

        /// <summary>
        /// Created on first use and kept for the page's lifetime; OnInit clears its lists on every
        /// request.
        /// </summary>
        internal ClientManager ClientManager
        {
            get
            {
                if (_ClientManager == null)
                {
                    _ClientManager = new ClientManager();
                }
                return _ClientManager;
            }
        }

        /// <summary>
        /// Registered scripts are emitted at render time by RegisterCustomScripts inside
        /// window.ob_ScriptToRegister.
        /// </summary>
        public void RegisterScript(string ScriptKey, string Script)
        {
            this.ClientManager.RegisterScript(ScriptKey, Script);
        }

        /// <summary>
        /// Each file becomes an ob_post.register_script call at render time.
        /// </summary>
        public void RegisterScriptFile(string ScriptFileKey, string ScriptFilePath)
        {
            this.ClientManager.RegisterScriptFile(ScriptFileKey, ScriptFilePath);
        }

        /// <summary>
        /// Each file becomes an ob_post.register_style call at render time.
        /// </summary>
        public void RegisterStyleFile(string StyleFileKey, string StyleFilePath)
        {
            this.ClientManager.RegisterStyleFile(StyleFileKey, StyleFilePath);
        }
    }
}
