/*
 * Routes HTTP requests to API handlers by URL path, runs the handler and writes its result to the
 * response as XML, JSON or plain text. ProcessRequest looks up the path in four routing tables,
 * one per result kind, and invokes the first match. Handlers read and write content and Talk data
 * through the shared ServerData. Edits that must reach the editing application (lesson or
 * storyboard XML, storyboard selection, canvas images) are passed on by raising events. Handlers
 * signal failures by throwing ResponderException with an HTTP status, and ProcessRequest turns
 * that into the response status and an optional JSON body.
 */
using Talmezo;
using Talmezo.DB;
using Talmezo.Persistence;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;

namespace Talmezo.Connect
  {
  internal class ApiProcessor
    {
    /// <summary>
    /// Shared server state used by every handler. It is null on the static _instance, which is only
    /// used for path lookups.
    /// </summary>
    public ServerData Data
      {
      get;
      protected set;
      }

    public ApiProcessor(ServerData data)
      {
      Data = data;
      }

    /// <summary>
    /// The four routing lookups read only the request path and never touch Data, so the static
    /// instance with null Data is enough to answer this.
    /// </summary>
    public static bool IsApiRequest(IProcessorRequest request)
      {
      return 
        _instance.GetJsonFunction(request) != null ||
        _instance.GetXmlFunction(request) != null ||
        _instance.GetStringFunction(request) != null ||
        _instance.GetVoidFunction(request) != null;
      }

    /// <summary>
    /// Returns false without touching the response when the path matches no route, so the caller
    /// can try another processor. Otherwise it always returns true, even when the handler failed,
    /// because the failure has already been written into the response status.
    /// </summary>
    public bool ProcessRequest(IProcessorRequest request, IProcessorResponse response)
      {
      if (!IsApiRequest(request))
        return false;

      try
        {
        // The tables are checked in a fixed order: XML, then JSON, then string, then void. A path
        // listed in more than one table would be served by the first one. Each lookup runs twice,
        // once to test and once to invoke.
        if (GetXmlFunction(request) != null)
          {
          XmlElement output = GetXmlFunction(request).Invoke(request);
          response.ContentType = "application/xml";
          // ServerData.FormatXml turns the element into text. The body is UTF-8 and
          // ContentLength64 is set from the byte count, not the character count.
          byte[] xmlData = System.Text.Encoding.UTF8.GetBytes(ServerData.FormatXml(output));
          response.ContentLength64 = xmlData.Length;
          response.OutputStream.Write(xmlData, 0, xmlData.Length);
          }
        else if (GetJsonFunction(request) != null)
          {
          JObject output = GetJsonFunction(request).Invoke(request);
          response.ContentType = "application/json";
          byte[] jsonData = System.Text.Encoding.UTF8.GetBytes(output.ToString());
          response.ContentLength64 = jsonData.Length;
          response.OutputStream.Write(jsonData, 0, jsonData.Length);
          }
        else if (GetStringFunction(request) != null)
          {
          string output = GetStringFunction(request).Invoke(request);
          response.ContentType = "text/plain";
          byte[] textData = System.Text.Encoding.UTF8.GetBytes(output);
          response.ContentLength64 = textData.Length;
          response.OutputStream.Write(textData, 0, textData.Length);
          }
        else if (GetVoidFunction(request) != null)
          {
          // Void handlers write no body, so the response keeps its default status with empty
          // content.
          GetVoidFunction(request).Invoke(request);
          }
        else // Unknown function type.
          {
          response.StatusCode = 500;
          response.StatusDescription = String.Format("Unable to process command '{0}' (unknown function type).", request.Url.AbsolutePath);
          }
        }
      catch (ResponderException e)
        {
        // A handler failure carries its own HTTP status, for example 400, 404, 409 or 422. For a
        // 409 revision mismatch it also carries the current stored record as JSON, and that record
        // is sent as the body.
        response.StatusCode = e.HttpStatusCode;
        response.StatusDescription = e.Message;

        if (!string.IsNullOrEmpty(e.OutputJson))
          {
          response.ContentType = "application/json";
          byte[] data = System.Text.Encoding.UTF8.GetBytes(e.OutputJson);
          response.ContentLength64 = data.Length;
          response.OutputStream.Write(data, 0, data.Length);
          }
        }
      catch (System.Net.HttpListenerException e)
        {
        // Only traced. No status is set here, so the response goes out with whatever was already
        // written.
        Trace.TraceInformation(String.Format("HttpListenerException {0} for {1}", e.Message, request.Url.AbsolutePath));
        }
      catch (Exception e)
        {
        // Any other exception, including an invalid cast in a handler, becomes a 500 with the
        // exception message in the status description.
        response.StatusCode = 500;
        response.StatusDescription = String.Format("An exception occurred while processing '{0}'. {1}", request.Url.AbsolutePath, e.Message);
        }
      finally
        {
        // Runs on every path, including after errors, so the response body is always ended.
        response.OutputStream.Close();
        }

      return true;
      }

    /// <summary>
    /// Paths are lowercased before matching, so "/GetLesson" and "/getlesson" both route to
    /// GetLesson. A null request yields null, meaning no route.
    /// </summary>
    protected Func<IProcessorRequest, XmlElement> GetXmlFunction(IProcessorRequest request)
      {
      if (request == null)
        return null;

      switch (request.Url.AbsolutePath.ToLower())
        {
        case "/getcoursedescription": return GetCourseDescription;
        case "/getprojectproperties": return GetProjectProperties;
        case "/getlessondescription": return GetLessonDescription;
        case "/getlesson":            return GetLesson;
        case "/getactivelesson":      return GetActiveLesson;
        case "/getstoryboard":        return GetStoryboard;
        case "/getdbinfo":            return GetDbInfo;
        }

      return null;
      }

    protected Func<IProcessorRequest, string> GetStringFunction(IProcessorRequest request)
      {
      if (request == null)
        return null;

      switch (request.Url.AbsolutePath.ToLower())
        {
        case "/ack":               return Ack;
        case "/getdate":           return GetDate;
        case "/newguid":           return NewGuid;
        case "/newsbidentifier":   return NewSBIdentifier;
        case "/getcanvasimage":    return GetCanvasImage;
        }

      return null;
      }

    /// <summary>
    /// Both the "talkconfiguration" and the plain "configuration" spellings map to the same three
    /// handlers.
    /// </summary>
    protected Func<IProcessorRequest, JObject> GetJsonFunction(IProcessorRequest request)
      {
      if (request == null)
        return null;

      switch (request.Url.AbsolutePath.ToLower())
        {
        case "/getcoreinfo":            return GetCoreInfo;
        case "/getusers":               return GetUsers;
        case "/getlessoninfo":          return GetLessonInfo;
        case "/getactivelessoninfo":    return GetActiveLessonInfo;
        case "/getapplicationinfo":     return GetApplicationInfo;
        case "/gettalkconfigurationlist": return GetTalkConfigurationList;
        case "/gettalkconfiguration":   return GetTalkConfiguration;
        case "/updatetalkconfiguration": return UpdateTalkConfiguration;
        case "/getconfigurationlist":   return GetTalkConfigurationList;
        case "/getconfiguration":       return GetTalkConfiguration;
        case "/updateconfiguration":    return UpdateTalkConfiguration;
        case "/getposts":               return GetPosts;
        case "/getpost":                return GetPost;
        case "/addpost":                return AddPost;
        case "/updatepost":             return UpdatePost;
        case "/getcomments":            return GetComments;
        case "/getcomment":             return GetComment;
        case "/addcomment":             return AddComment;
        case "/updatecomment":          return UpdateComment;
        }

      return null;
      }

    /// <summary>
    /// Both delete spellings map to DeleteConfiguration.
    /// </summary>
    protected Action<IProcessorRequest> GetVoidFunction(IProcessorRequest request)
      {
      if (request == null)
        return null;

      switch (request.Url.AbsolutePath.ToLower())
        {
        case "/deletepost":                 return DeletePost;
        case "/deletecomment":              return DeleteComment;
        case "/deleteconfiguration":        return DeleteConfiguration;
        case "/deletetalkconfiguration":    return DeleteConfiguration;
        case "/updatelesson":               return UpdateLesson;
        case "/updatestoryboard":           return UpdateStoryboard;
        case "/selectsbid":                 return SelectSBID;
        case "/closeapplication":           return CloseApplication;
        }

      return null;
      }

    protected string Ack(IProcessorRequest request)
      {
      return "ack";
      }

    protected string GetDate(IProcessorRequest request)
      {
      // JsonTextWriter writes the current local time as a JSON value. The returned text is
      // therefore a quoted JSON string, quotes included, not a bare date.
      var builder = new StringBuilder();
      using (JsonWriter sw = new JsonTextWriter(new StringWriter(builder)))
        {
        sw.WriteValue(DateTime.Now);
        }

      return builder.ToString();
      }

    protected string NewGuid(IProcessorRequest request)
      {
      // Format "D" gives 32 hex digits in hyphenated 8-4-4-4-12 groups, without braces.
      return Guid.NewGuid().ToString("D");
      }

    /// <summary>
    /// These events let the hosting application act on API requests. Each is raised only if a
    /// handler is attached. With no handler the request is validated and then nothing further
    /// happens, except GetCanvasImage, which returns an empty string.
    /// </summary>
    public event UpdateLessonXmlEventHandler UpdateLessonXml;
    public event UpdateStoryboardXmlEventHandler UpdateStoryboardXml;
    public event SelectStoryboardEventHandler SelectStoryboard;
    public event CanvasImageRequestEventHandler CanvasImageRequest;

    #region API requests

    protected JObject GetCoreInfo(IProcessorRequest request)
      {
      // The instance id is resolved from the request with Data's help, and the matching instance
      // is serialized together with the server data.
      return JsonConverter.ToJson(Data, Data.GetInstance(request.GetInstanceID(Data)));
      }

    protected JObject GetUsers(IProcessorRequest request)
      {
      VerifyDatabase();
      var users = new List<UserInfo>();
      // When there is no connector database, the only user reported is the content database's
      // current user, listed as administrator.
      if (Data.ConnectorDB == null)
        users.Add(new UserInfo(Data.ContentDB.CurrentUser, "administrator"));
      else
        {
        // The lists are appended in rank order: superusers, administrators, read-write, then
        // read-only. Names are not de-duplicated, so a user found in two lists appears twice. The
        // casts throw if ContentDB is not an SQL database, and ProcessRequest turns that into a
        // 500.
        foreach (string username in Data.ConnectorDB.GetSuperusers())
          users.Add(new UserInfo(username, "superuser"));
        foreach (string username in Data.ConnectorDB.GetUsers((SQLContentDatabase)Data.ContentDB, DatabaseAccessRights.Administrator))
          users.Add(new UserInfo(username, "administrator"));
        foreach (string username in Data.ConnectorDB.GetUsers((SQLContentDatabase)Data.ContentDB, DatabaseAccessRights.ReadWrite))
          users.Add(new UserInfo(username, "readwrite"));
        foreach (string username in Data.ConnectorDB.GetUsers((SQLContentDatabase)Data.ContentDB, DatabaseAccessRights.ReadOnly))
          users.Add(new UserInfo(username, "readonly"));
        }

      return JsonConverter.ToJson(users);
      }

    protected JObject GetLessonInfo(IProcessorRequest request)
      {
      VerifyDatabase();
      request.VerifyParameterValue("lessonid");

      // If the requested lesson is the active one, this delegates to GetActiveLessonInfo so the
      // reply also includes the currently selected SBID.
      if (Data.ActiveLesson != null && Data.ActiveLesson.LessonID == request.QueryString["lessonid"])
        return GetActiveLessonInfo(request);

      var info = Data.GetLessonInfo(request.QueryString["lessonid"]);
      // An unknown lesson id returns an empty JSON object rather than a 404.
      if (info == null)
        return new JObject();

      return JsonConverter.ToJson(info, Data.GetInstance(request));
      }

    protected JObject GetActiveLessonInfo(IProcessorRequest request)
      {
      VerifyDatabase();

      // No active lesson gives an empty object, not an error.
      if (Data.ActiveLesson == null)
        return new JObject();

      return JsonConverter.ToJson(Data.ActiveLesson, Data.GetInstance(request), Data.ActiveLesson.SBID);
      }


    protected JObject GetApplicationInfo(IProcessorRequest request)
      {
      string instanceid = request.GetInstanceID(Data);
      // The instance id must be present (400 if not) and must name a running application (404 if
      // not). CloseApplication applies the same two checks.
      if (string.IsNullOrEmpty(instanceid))
        throw new ResponderException("instanceid parameter not specified.", 400);

      if (!Data.RunningApplications.ContainsKey(instanceid))
        throw new ResponderException(String.Format("Application instance '{0}' was not found.", instanceid), 404);

      return JsonConverter.ToJson(Data.RunningApplications[instanceid]);
      }

    protected void CloseApplication(IProcessorRequest request)
      {
      string instanceid = request.GetInstanceID(Data);
      if (string.IsNullOrEmpty(instanceid))
        throw new ResponderException("instanceid parameter not specified.", 400);

      if (!Data.RunningApplications.ContainsKey(instanceid))
        throw new ResponderException(string.Format("Application instance '{0}' was not found.", instanceid), 404);

      Data.RunningApplications[instanceid].Stop();
      }

    protected XmlElement GetDbInfo(IProcessorRequest request)
      {
      VerifyDatabase();
      var doc = new XmlDocument();
      // The element is created in a new, otherwise empty XmlDocument and returned unattached.
      // Attributes depend on the database kind: "mdb" adds the file name, "sql" adds the id and
      // catalog details, and any other kind gets only the user and machine attributes added below.
      var node = doc.CreateElement("dbInfo");

      if (Data.ContentDB is MDBContentDatabase)
        {
        node.SetAttribute("dbType", "mdb");
        var contentDB = (MDBContentDatabase)Data.ContentDB;
        node.SetAttribute("filename", contentDB.Filename);
        }
      else if (Data.ContentDB is SQLContentDatabase)
        {
        node.SetAttribute("dbType", "sql");
        var contentDB = (SQLContentDatabase)Data.ContentDB;
        node.SetAttribute("dbId", contentDB.DBId.ToString());
        node.SetAttribute("connectorDataSource", contentDB.Connector.ConnectorDataSource);
        node.SetAttribute("connectorCatalog", contentDB.Connector.ConnectorCatalog);
        node.SetAttribute("contentCatalog", contentDB.ContentCatalog);
        }

      node.SetAttribute("currentUser", Data.ContentDB.CurrentUser);
      node.SetAttribute("currentMachine", Data.ContentDB.CurrentMachine);

      string instanceid = request.GetInstanceID(Data);
      // The lessonid attribute is added only when the request names a running application
      // instance.
      if (!string.IsNullOrEmpty(instanceid) && Data.RunningApplications.ContainsKey(instanceid))
        node.SetAttribute("lessonid", Data.RunningApplications[instanceid].LessonID);

      return node;
      }

    protected JObject GetTalkConfigurationList(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      return new JObject
        {
          { "configurationIdList", JsonConverter.ToJsonArray(Data.ContentDB.Talk.GetConfigurationIDList()) }
        };
      }

    protected JObject GetTalkConfiguration(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyParameterValue("configurationid");

      return JsonConverter.ToJson(Data.ContentDB.Talk.GetConfiguration(request.QueryString["configurationid"]));
      }

    protected JObject UpdateTalkConfiguration(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyPostMethod();

      // Parse failures and an empty body both show up as null here and give a 400.
      var postObject = JsonConverter.TryParse(request.InputStream, request.ContentEncoding);
      if (postObject == null)
        throw new ResponderException("POST data cannot be empty.", 400);

      string id = (string)postObject["configurationid"];
      if (string.IsNullOrEmpty(id))
        throw new ResponderException("POST data object does not contain a valid configurationid property.", 400);

      // Revisions act as an optimistic lock. If the stored revision differs from the posted one,
      // the save is refused with 409 and the stored configuration as the body, unless
      // overwrite=true is given. A configuration that does not exist yet is saved with no revision
      // check.
      if (Data.ContentDB.Talk.ConfigurationExists(id))
        {
        var currentConfig = JsonConverter.ToJson(Data.ContentDB.Talk.GetConfiguration(id));
        if ((string)currentConfig["revision"] != (string)postObject["revision"] && !request.GetBoolean("overwrite", false))
          throw new ResponderException("Revision mismatch.  Use the 'overwrite=true' parameter to force save.", 409, currentConfig.ToString());
        }

      // The id, lastModified and revision are managed by the store, so they are stripped before
      // the remaining object is saved as the configuration text.
      postObject.Remove("configurationid");
      postObject.Remove("lastModified");
      postObject.Remove("revision");

      Data.ContentDB.Talk.SaveConfiguration(id, postObject.ToString());
      // The configuration is read back after saving, so the reply carries the revision and
      // timestamp the store assigned.
      return JsonConverter.ToJson(Data.ContentDB.Talk.GetConfiguration(id));
      }

    protected void DeleteConfiguration(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyParameterValue("configurationid");

      Data.ContentDB.Talk.RemoveConfiguration(request.QueryString["configurationid"]);
      }

    protected void DeleteTalkConfiguration(IProcessorRequest request)
      {
      DeleteConfiguration(request);
      }

    protected JObject GetPosts(IProcessorRequest request)
      {
      VerifyTalkDatabase();

      // All three filters are optional and are passed on as null when absent. An sbid is only
      // meaningful inside a lesson, so an sbid without a lessonid is rejected with 400.
      string applicationid = request.QueryString["applicationid"];
      string lessonid = request.QueryString["lessonid"];
      string sbid = request.QueryString["sbid"];

      if (lessonid == null && sbid != null)
        throw new ResponderException("Must specify lessonID when sbid is specified", 400);

      return JsonConverter.ToJson(Data.ContentDB.Talk.GetApplicationPosts(applicationid, lessonid, sbid));
      }

    protected JObject GetPost(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyParameterValue("postid");

      if (!Data.ContentDB.Talk.PostExists(request.QueryString["postid"]))
        throw new ResponderException(String.Format("Talk post '{0}' was not found.", request.QueryString["postid"]), 404);

      return JsonConverter.ToJson(Data.ContentDB.Talk.GetPost(request.QueryString["postid"]));
      }

    protected JObject AddPost(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyPostMethod();

      // Unlike UpdatePost and AddComment, this passes false as the third argument.
      var postObject = JsonConverter.ToJson(request.InputStream, request.ContentEncoding, false);

      string applicationid = (string)postObject["applicationid"];
      string lessonid = (string)postObject["lessonid"];
      string sbid = (string)postObject["sbid"];
      // Status defaults to 1 when missing or not an integer. Missing ids are stored as empty
      // strings, not null.
      int status = GetPostdataInt(postObject, "status", 1);
      if (applicationid == null) applicationid = "";
      if (lessonid == null) lessonid = "";
      if (sbid == null) sbid = "";

      // The server-assigned and routing fields are removed so that only the post's own content is
      // stored as its body text. Removing postid also means a client cannot choose the new post's
      // id.
      postObject.Remove("postid");
      postObject.Remove("applicationid");
      postObject.Remove("lessonid");
      postObject.Remove("sbid");
      postObject.Remove("status");
      postObject.Remove("lastModified");
      postObject.Remove("revision");

      return JsonConverter.ToJson(Data.ContentDB.Talk.AddPost(applicationid, lessonid, sbid, postObject.ToString(), status));
      }

    protected JObject UpdatePost(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyPostMethod();

      var postObject = JsonConverter.ToJson(request.InputStream, request.ContentEncoding, true);

      string postid = (string)postObject["postid"];
      string applicationid = (string)postObject["applicationid"];
      string lessonid = (string)postObject["lessonid"];
      string sbid = (string)postObject["sbid"];
      // Status also defaults to 1 here. An update whose body omits status therefore saves status 1
      // whatever the post had before. For example, a post with status 2 updated without a status
      // field ends up with status 1.
      int status = GetPostdataInt(postObject, "status", 1);

      if (string.IsNullOrEmpty(postid))
        throw new ResponderException("POST data object does not contain a valid postid property.", 400);

      if (!Data.ContentDB.Talk.PostExists(postid))
        throw new ResponderException(String.Format("Talk post '{0}' was not found.", postid), 404);

      if (lessonid == null) lessonid = "";
      if (sbid == null) sbid = "";
      if (applicationid == null) applicationid = "";
      // Same revision check as for configurations. A stale revision gives 409 with the current
      // post as the body, unless overwrite=true is given.
      var currentPost = JsonConverter.ToJson(Data.ContentDB.Talk.GetPost(postid));
      if ((string)currentPost["revision"] != (string)postObject["revision"] && !request.GetBoolean("overwrite", false))
        throw new ResponderException("Revision mismatch.  Use the 'overwrite=true' parameter to force save.", 409, currentPost.ToString());

      postObject.Remove("postid");
      postObject.Remove("applicationid");
      postObject.Remove("lessonid");
      postObject.Remove("sbid");
      postObject.Remove("status");
      postObject.Remove("lastModified");
      postObject.Remove("revision");

      // Application, lesson and sbid come from the body on every update, with missing ones saved
      // as empty strings, so an update can move or detach a post.
      Data.ContentDB.Talk.SavePost(postid, applicationid, lessonid, sbid, postObject.ToString(), status);

      return JsonConverter.ToJson(Data.ContentDB.Talk.GetPost(postid));
      }

    protected void DeletePost(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyParameterValue("postid");

      Data.ContentDB.Talk.RemovePost(request.QueryString["postid"]);
      }

    protected JObject GetComments(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyParameterValue("postid");

      // An unknown post gives a 404 rather than an empty comment list.
      if (!Data.ContentDB.Talk.PostExists(request.QueryString["postid"]))
        throw new ResponderException(String.Format("Talk post '{0}' was not found.", request.QueryString["postid"]), 404);

      return JsonConverter.ToJson(Data.ContentDB.Talk.GetComments(request.QueryString["postid"]));
      }

    protected JObject GetComment(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyParameterValue("commentid");

      if (!Data.ContentDB.Talk.CommentExists(request.QueryString["commentid"]))
        throw new ResponderException(String.Format("Talk comment '{0}' was not found.", request.QueryString["commentid"]), 404);

      return JsonConverter.ToJson(Data.ContentDB.Talk.GetComment(request.QueryString["commentid"]));
      }

    protected JObject AddComment(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyPostMethod();

      var postObject = JsonConverter.ToJson(request.InputStream, request.ContentEncoding, true);

      string postid = (string)postObject["postid"];

      if (string.IsNullOrEmpty(postid))
        throw new ResponderException("POST data object does not contain a valid postid property.", 400);

      // Comments can only be added to an existing post. Any commentid in the body is discarded, so
      // the store assigns the id.
      if (!Data.ContentDB.Talk.PostExists(postid))
        throw new ResponderException(String.Format("postid '{0}' was not found.", postid), 404);

      postObject.Remove("commentid");
      postObject.Remove("postid");
      postObject.Remove("lastModified");
      postObject.Remove("revision");

      return JsonConverter.ToJson(Data.ContentDB.Talk.AddComment(postid, postObject.ToString()));
      }

    protected JObject UpdateComment(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyPostMethod();

      var postObject = JsonConverter.ToJson(request.InputStream, request.ContentEncoding, true);

      string commentid = (string)postObject["commentid"];

      if (string.IsNullOrEmpty(commentid))
        throw new ResponderException("POST data object does not contain a valid commentid property.", 400);

      if (!Data.ContentDB.Talk.CommentExists(commentid))
        throw new ResponderException(String.Format("commentid '{0}' was not found.", commentid), 404);

      // The postid saved with the comment is the one in the body, which must name an existing
      // post. It need not be the comment's current post.
      string postid = (string)postObject["postid"];
      if (string.IsNullOrEmpty(postid))
        throw new ResponderException("POST data object does not contain a valid postid property.", 400);

      if (!Data.ContentDB.Talk.PostExists(postid))
        throw new ResponderException(String.Format("postid '{0}' was not found.", postid), 404);

      var currentComment = JsonConverter.ToJson(Data.ContentDB.Talk.GetComment(commentid));
      // The same revision rule as posts: 409 with the current comment as the body unless
      // overwrite=true is given.
      if ((string)currentComment["revision"] != (string)postObject["revision"] && !request.GetBoolean("overwrite", false))
        throw new ResponderException("Revision mismatch.  Use the 'overwrite=true' parameter to force save.", 409, currentComment.ToString());

      postObject.Remove("commentid");
      postObject.Remove("postid");
      postObject.Remove("lastModified");
      postObject.Remove("revision");

      Data.ContentDB.Talk.SaveComment(commentid, postid, postObject.ToString());

      return JsonConverter.ToJson(Data.ContentDB.Talk.GetComment(commentid));
      }

    protected void DeleteComment(IProcessorRequest request)
      {
      VerifyTalkDatabase();
      request.VerifyParameterValue("commentid");

      Data.ContentDB.Talk.RemoveComment(request.QueryString["commentid"]);
      }

    protected XmlElement GetCourseDescription(IProcessorRequest request)
      {
      VerifyDatabase();
      // Both flags are passed as false, and the description is converted to XML with no parent
      // node.
      return Data.ContentDB.Course.GetCourseDescription(false, false).ToXml(null);
      }

    protected XmlElement GetProjectProperties(IProcessorRequest request)
      {
      VerifyDatabase();
      return Data.ContentDB.Course.GetProjectProperties().ToXml(null, false);
      }

    protected XmlElement GetLessonDescription(IProcessorRequest request)
      {
      VerifyDatabase();
      request.VerifyParameterValue("lessonid");

      if (!Data.ContentDB.Lessons.Exists(request.QueryString["lessonid"]))
        throw new ResponderException(String.Format("lesson '{0}' not found.", request.QueryString["lessonid"]), 404);

      // The lesson must exist (404 otherwise). The description is fetched with its flag set to
      // true.
      return Data.ContentDB.Lessons.GetDescription(request.QueryString["lessonid"], true).ToXml(null, false, false);
      }

    protected XmlElement GetLesson(IProcessorRequest request)
      {
      VerifyDatabase();
      request.VerifyParameterValue("lessonid");

      if (!Data.ContentDB.Lessons.Exists(request.QueryString["lessonid"]))
        throw new ResponderException(String.Format("lesson '{0}' not found.", request.QueryString["lessonid"]), 404);

      // The optimize and format query flags each default to true when absent.
      return Data.GetLessonXml(
        request.QueryString["lessonid"], 
        request.GetBoolean("optimize", true), 
        request.GetBoolean("format", true)
        );
      }

    protected XmlElement GetActiveLesson(IProcessorRequest request)
      {
      VerifyDatabase();

      // With no active lesson this returns the XML for an empty lesson id instead of an error.
      if (Data == null || Data.ActiveLesson== null)
        return Data.GetLessonXml("", true, true);

      if (!Data.ContentDB.Lessons.Exists(Data.ActiveLesson.LessonID))
        throw new ResponderException(string.Format("lesson '{0}' not found.", Data.ActiveLesson.LessonID), 404);

      return Data.GetLessonXml(
        Data.ActiveLesson.LessonID,
        request.GetBoolean("optimize", true),
        request.GetBoolean("format", true)
        );
      }

    protected XmlElement GetStoryboard(IProcessorRequest request)
      {
      VerifyDatabase();
      request.VerifyParameterValue("lessonid");
      request.VerifyParameterValue("sbid");

      if (!Data.ContentDB.Lessons.Exists(request.QueryString["lessonid"]))
        throw new ResponderException(String.Format("lesson '{0}' not found.", request.QueryString["lessonid"]), 404);

      // Only the lesson's existence is checked. The storyboard itself is then looked up by sbid
      // alone.
      return Data.GetSBXml(request.QueryString["sbid"]);
      }

    protected string GetCanvasImage(IProcessorRequest request)
      {
      VerifyDatabase();
      request.VerifyParameterValue("lessonid");
      request.VerifyParameterValue("sbid");

      var lessonid = request.QueryString["lessonid"];
      if (!Data.ContentDB.Lessons.Exists(lessonid))
        throw new ResponderException(String.Format("lesson '{0}' not found.", lessonid), 404);

      // With no handler attached, no image can be produced, so the reply is an empty string once
      // the lesson has been validated.
      if (CanvasImageRequest == null)
        return string.Empty;

      int imageScale;
      // The scale must be a positive integer. A missing value, non-numeric text or anything below
      // 1 becomes 1. For example, scale=0 or scale=abc gives 1, and scale=3 gives 3.
      if (!int.TryParse(request.QueryString["scale"], out imageScale) || imageScale < 1)
        imageScale = 1;

      var evt = new CanvasImageRequestEventArgs(lessonid, request.QueryString["sbid"], imageScale);
      // The handler runs synchronously and fills ImagePath on the event args. If it leaves
      // ImagePath null, an empty string is returned.
      CanvasImageRequest.Invoke(this, evt);

      return evt.ImagePath ?? string.Empty;
      }

    protected string NewSBIdentifier(IProcessorRequest request)
      {
      VerifyDatabase();
      request.VerifyParameterValue("lessonid");

      if (!Data.ContentDB.Lessons.Exists(request.QueryString["lessonid"]))
        throw new ResponderException(String.Format("lesson '{0}' not found.", request.QueryString["lessonid"]), 404);

      var identifier = new Talmezo.Components.IdentifierGenerator(request.QueryString["lessonid"], Data.ContentDB);
      // The sbid is not required here and may be passed on as null.
      return identifier.GetNextIdentifier(request.QueryString["sbid"]);
      }

    protected void UpdateLesson(IProcessorRequest request)
      {
      VerifyDatabase();
      string xml = request.GetPostdataString(true);

      Lesson lesson = null;
      try
        {
        // Any parse failure becomes a 400. The parsed lesson supplies the lesson id used by the
        // checks below.
        lesson = Lesson.FromXml(xml);
        }
      catch
        {
        throw new ResponderException("POST data is not in Talmezo lesson XML format.", 400);
        }

      lesson.Properties.Remove("Tokens");
      lesson.Properties.Remove("previewLocation");

      // Checks run in order: the lesson must be the active one (400), must exist (404), and must
      // hold an edit lock in this session (409). Only then are handlers told about the new XML.
      if (Data.GetLessonInfo(lesson.LessonID) != Data.ActiveLesson)
        throw new ResponderException(String.Format("lesson '{0}' is not the active lesson.", lesson.LessonID), 400);

      if (!Data.ContentDB.Lessons.Exists(lesson.LessonID))
        throw new ResponderException(String.Format("lesson '{0}' not found.", lesson.LessonID), 404);

      if (!Data.ContentDB.Locks.HasSessionLock(lesson.LessonID, LessonLockTypes.EditLesson))
        throw new ResponderException(String.Format("lesson '{0}' does not have a write lock in the current session.", lesson.LessonID), 409);

      if (UpdateLessonXml != null)
        {
        var evt = new UpdateLessonXmlEventArgs(lesson.LessonID, xml);
        UpdateLessonXml(this, evt);
        }
      }

    protected void UpdateStoryboard(IProcessorRequest request)
      {
      VerifyDatabase();
      request.VerifyParameterValue("lessonid");
      string xml = request.GetPostdataString(true);

      try
        {
        // Parsed only to validate the posted XML. The result is discarded and the raw XML string
        // is what the event receives.
        Storyboard.FromXml(xml);
        }
      catch
        {
        throw new ResponderException("POST data is not in Talmezo storyboard XML format.", 400);
        }

      if (Data.GetLessonInfo(request.QueryString["lessonid"]) != Data.ActiveLesson)
        throw new ResponderException(String.Format("lesson '{0}' is not the active lesson.", request.QueryString["lessonid"]), 400);

      if (!Data.ContentDB.Lessons.Exists(request.QueryString["lessonid"]))
        throw new ResponderException(String.Format("lesson '{0}' not found.", request.QueryString["lessonid"]), 404);

      if (!Data.ContentDB.Locks.HasSessionLock(request.QueryString["lessonid"], LessonLockTypes.EditLesson))
        throw new ResponderException(String.Format("lesson '{0}' does not have a write lock in the current session.", request.QueryString["lessonid"]), 409);

      if (UpdateStoryboardXml != null)
        {
        var evt = new UpdateStoryboardXmlEventArgs(request.QueryString["lessonid"], xml);
        UpdateStoryboardXml(this, evt);
        }
      }

    protected void SelectSBID(IProcessorRequest request)
      {
      VerifyDatabase();
      request.VerifyParameterValue("sbid");

      // The active lesson's SBID is updated before the event is raised. With no active lesson, the
      // event is still raised.
      if (Data.ActiveLesson != null)
        Data.ActiveLesson.SBID = request.QueryString["sbid"];

      if (SelectStoryboard != null)
        {
        var evt = new SelectStoryboardEventArgs(request.QueryString["sbid"]);
        SelectStoryboard(this, evt);
        }
      }

    #endregion

    #region Helper methods

    protected void VerifyDatabase()
      {
      // Both database failures use status 422. Nearly every handler calls this first, so nothing
      // reaches a null or disconnected database.
      if (Data.ContentDB == null)
        throw new ResponderException("Content database is null.", 422);

      if (!Data.ContentDB.DatabaseValid)
        throw new ResponderException("Talmezo.Connect: Failure to connect to content database.  Connect applications may need a restart.", 422);
      }

    protected void VerifyTalkDatabase()
      {
      VerifyDatabase();

      // The Talk handlers need a content database that supports Talk, in addition to a valid one.
      if (!Data.ContentDB.SupportsTalk)
        throw new ResponderException("Content database does not support Talmezo Talk.", 422);
      }

    protected int GetPostdataInt(JObject postObject, string key, int defaultValue = 0)
      {
      int value = defaultValue;

      try
        {
        if (postObject != null && !string.IsNullOrEmpty(key))
            return (!int.TryParse((string)postObject[key], out value) ? defaultValue : value);
        }
      catch 
        { }

      return defaultValue;
      }
    #endregion

    /// <summary>
    /// Holds no server data and exists only for the static IsApiRequest path lookups.
    /// </summary>
    protected static ApiProcessor _instance = new ApiProcessor(null);
    }
  }
