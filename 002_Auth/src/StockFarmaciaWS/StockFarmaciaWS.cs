/*
 * Runs as a Windows service whose worker thread checks the connection settings, registers the
 * pharmacy with a web backend, and then loops until a stop is requested. Each pass can refresh
 * configuration from the backend, sync recent database rows with the backend, fetch pending
 * commands, run each one against the local database, and post its result back. The fields are
 * state shared across passes: the where-lists and timing values written by Inicio, the cursors for
 * incremental queries, and the highest command id handled so far. Inicio must fill whereAlmacenes
 * and whereComercial before the sync block can run. OnStop sets the stop flag and waits for the
 * worker to set parado.
 */
using Localization;

namespace StockFarmaciaWS
{
/// <summary>
/// Holds all state for one worker thread. Every field apart from parado is written only by that
/// thread and is never locked.
/// </summary>
public class StockFarmaciaWS: System.ServiceProcess.ServiceBase
{
   /// <summary>
   /// Set to true by Proceso once its loop ends. OnStop polls it for up to 60 seconds.
   /// </summary>
   public static bool parado;
   /// <summary>
   /// Read from the backend configuration in Inicio and false until then. When true, the sync block
   /// runs and every command action is accepted. When false, only five actions are run and any
   /// other command is answered at once.
   /// </summary>
   bool timbreFarmacol;
   /// <summary>
   /// Id of the last command taken from the backend. A command runs only if its id is greater, so a
   /// command sent again is skipped. The value is held in memory only and starts at 0, so ids of 0
   /// or less never run.
   /// </summary>
   private int ultimoId;
   private System.ComponentModel.IContainer components = null;

   /// <summary>
   /// Base directory. OnStart reads the version of a file in it, and Proceso deletes a subdirectory
   /// of it at startup.
   /// </summary>
   string dirApp = StringTable.GetString48();
   /// <summary>
   /// Seconds the loop waits between passes (WaitOne(maxFarmacol * 1000), so 30 gives 30000 ms). It
   /// keeps this default until Inicio overwrites it from the configuration.
   /// </summary>
   private int maxFarmacol = 30;
   /// <summary>
   /// Period passed to Cache.DateTruePeriodico to decide when Inicio is run again. Inicio
   /// overwrites it from the configuration.
   /// </summary>
   private int maxTiempoRecogida = 30;
   /// <summary>
   /// Cursor for the incremental sync queries. It is first passed as -1, then moves to the id
   /// column of the last row each query returns.
   /// </summary>
   private int consulta_last_id = -1;
   /// <summary>
   /// Delimited list of integer codes, cleared and rebuilt by each Inicio call. If either this list
   /// or whereComercial is empty, the sync block is skipped.
   /// </summary>
   System.Text.StringBuilder whereAlmacenes = new System.Text.StringBuilder();
   /// <summary>
   /// Delimited list of quoted codes rebuilt by Inicio. It is passed into the sync queries and the
   /// single-row summary query, next to whereAlmacenes.
   /// </summary>
   System.Text.StringBuilder whereComercial = new System.Text.StringBuilder();
   /// <summary>
   /// Delimited list of quoted codes rebuilt by Inicio. When it is empty, the services-query action
   /// returns a null table.
   /// </summary>
   System.Text.StringBuilder whereServicios = new System.Text.StringBuilder();
   /// <summary>
   /// This field and RecogidaUltimaFechaEnvio hold the last (date, number) pair read from the
   /// summary query. The push block runs only when the pair read next differs, so one pair never
   /// triggers it twice.
   /// </summary>
   private int RecogidaUltimoEnvio = -1;
   private System.DateTime RecogidaUltimaFechaEnvio = System.DateTime.MinValue;
   /// <summary>
   /// Loaded the first time the sync block runs while it is 0 or less. Action 110 uses it to look
   /// up and write records.
   /// </summary>
   private int tipo_last_id = 0;
   /// <summary>
   /// Loaded together with tipo_last_id, with the same fallback of maximum plus one. Action 110
   /// passes it when it creates a new header.
   /// </summary>
   private int ultNumero_servicios = 0;

   /// <summary>
   /// Never signalled in this class, so each WaitOne in the loop lasts its full timeout.
   /// </summary>
   private System.Threading.AutoResetEvent waitHandle = new System.Threading.AutoResetEvent(initialState: false);

   /// <summary>
   /// The arguments are ignored. InitializeComponent only sets the service name.
   /// </summary>
   public StockFarmaciaWS(string[] args)
   {
      InitializeComponent();
   }

   /// <summary>
   /// Runs the service logic without the service control manager. OnStart returns as soon as the
   /// worker thread starts, and ReadLine then blocks the console thread until Enter is pressed.
   /// </summary>
   internal void RunConsole(string[] args)
   {
      OnStart(args);

      //Para depuracion
      System.Console.ReadLine();
   }

   /// <summary>
   /// Returns soon after starting the worker, so the service control manager sees the start finish
   /// at once while polling goes on in the background.
   /// </summary>
   protected override void OnStart(string[] args)
   {
      // FileVersionInfo.GetVersionInfo throws if the file is missing. That exception would leave
      // OnStart before the worker thread is created.
      EventoLogEntry(StringTable.GetString49() + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(dirApp, StringTable.GetString50())).ProductVersion, System.Diagnostics.EventLogEntryType.Information);

      // The thread keeps its default foreground setting, and no reference to it is kept. Shutdown
      // works only through StopRequested and parado.
      System.Threading.Thread servicio = new System.Threading.Thread(Proceso);
      //Inicio
      servicio.Start();
   }

   //Llamar para comprobar los datos en la web

   private void Proceso()
   {
      // Global helper setup: TLS activation, mail administration, web timeout and logging. It runs
      // before the first web or database call.
      Utilidades.Web.ActivarSSL2();
      Utilidades.Mail.InicializaAdministracion(StringTable.GetString51(), null, null);
      Utilidades.Web.segTimeOut = 300;

      // In-memory logging is what lets the console-log action (GetString99) return GetLogMemoria,
      // and what ClearMemoria (GetString98) clears.
      Utilidades.Log.InicializaLog(Utilidades.Log.TipoLog.Memoria);

      try
      {
         // Deletes the subdirectory recursively. Any exception, for example when the directory
         // does not exist, is ignored.
         System.IO.Directory.Delete(dirApp + StringTable.GetString52(), true);
      }
      catch { }

      // A null error, or an error with a null Message, counts as success at the check further
      // down.
      Auth.ConnectionConfig.ConnectionError error = null;
      try
      {
         // If a later step in this try throws, the catch replaces this result with a new error
         // that holds the exception message.
         error = Auth.ConnectionConfig.TestConnection();

         EnviarLog(StringTable.GetString53(), System.Diagnostics.FileVersionInfo.GetVersionInfo(StringTable.GetString54()).ProductVersion);

         //Obtengo la configuracion de la farmacia:
         string usuario = Utilidades.BD.GetEscalar<string>(StringTable.GetString55());
         string pass = Utilidades.BD.GetEscalar<string>(StringTable.GetString56());
         string barras = Utilidades.BD.GetEscalar<string>(StringTable.GetString57());
         // Registration is skipped only when all three values are empty. If any one of them is
         // set, the backend is called, and empty values go out as empty strings through
         // NullToEmpty.
         if (!Utilidades.Test.IsEmpty(usuario) || !Utilidades.Test.IsEmpty(pass) || !Utilidades.Test.IsEmpty(barras))
         {
            //Comunico con la web:
            string response = Utilidades.Web.SendPostJSon(Auth.TokenProvider.BaseUrl + StringTable.GetString58() + (Utilidades.Test.IsEmpty(Auth.ConnectionConfig.ProfileName) ? null : StringTable.GetString59() + Auth.ConnectionConfig.ProfileName),
               new
               {
                  usuario = Utilidades.Conv.NullToEmpty(usuario),
                  clave = Utilidades.Conv.NullToEmpty(pass),
                  version = StringTable.GetString60(),
                  paso = Utilidades.Conv.NullToEmpty(barras)
               },
               false, null, Auth.TokenProvider.GetTokens());
            // An empty reply is fatal. The event log records the user and the third setting, and
            // Environment.Exit ends the whole process with code 0, so the return after it is never
            // reached.
            if (Utilidades.Test.IsEmpty(response))
            {
               EventoLogEntry(StringTable.GetString61() + usuario + StringTable.GetString62() + barras, System.Diagnostics.EventLogEntryType.Error);
               System.Environment.Exit(0);
               return;
            }
            // A profile name from the reply is used only when none is configured yet, and it is
            // saved at once. From then on it is added to the registration URL.
            if (Utilidades.Test.IsEmpty(Auth.ConnectionConfig.ProfileName))
            {
               Auth.ConnectionConfig.ProfileName = response;
               Auth.ConnectionConfig.SaveConfiguration();
            }
         }
      }
      catch (System.Exception ex)
      {
         // Any exception during the connection test or registration is turned into a
         // ConnectionError, so both kinds of failure reach the same exit path.
         error = new Auth.ConnectionConfig.ConnectionError
         {
            Message = ex.Message
         };
      }

      // Failure exits the process with code 0 after an event log entry, the same way as an empty
      // registration reply.
      if (error != null && error.Message != null)
      {
         EventoLogEntry(error.Message, System.Diagnostics.EventLogEntryType.Error);
         System.Environment.Exit(0);
         return;
      }

      // Adds the profile name to the process name used in outgoing mails.
      Utilidades.Mail.mailNombreProceso = Utilidades.Mail.mailNombreProceso + StringTable.GetString62() + Auth.ConnectionConfig.ProfileName;


      // Stays 0 if the query throws. That failure is mailed and startup continues. The value is
      // put into the sync, stock-insert and combined-product queries.
      int tipo_first_id = 0;
      try
      {
         tipo_first_id = Utilidades.Conv.Null(Utilidades.BD.GetEscalar<int>(StringTable.GetString63()), 0);
      }
      catch (System.Exception ex)
      {
         Utilidades.Log.ErrorMail(ex, false, StringTable.GetString60());
      }

      // Each pass is wrapped in its own try, so an error logs and the loop continues. Only
      // StopRequested, set by OnStop, ends the loop.
      while (!Auth.ConnectionConfig.StopRequested)
      {
         try
         {
            // Clears the log location each pass. Each command later sets it to its action name.
            Utilidades.Log.AsignaLugar(null);

            // When DateTruePeriodico returns false, the body runs with the current configuration.
            // When it returns true, Inicio reloads the configuration, and the body runs only if
            // Inicio succeeds. Until Inicio has run once, the fields keep their defaults
            // (timbreFarmacol false, empty lists).
            if (!Utilidades.Cache.DateTruePeriodico(maxTiempoRecogida, StringTable.GetString64()) || Inicio())
            {
               // A database check that gates both the sync block and command polling for this
               // pass.
               if (Utilidades.BD.GetEscalarTrue(StringTable.GetString65()))
               {
                  if (timbreFarmacol)
                  {
                     // One-time initialisation on the first sync pass. It resolves tipo_last_id
                     // and ultNumero_servicios and writes new values when none are found.
                     if (tipo_last_id <= 0)
                     {
                        // The update runs only when the scalar check is false, and always before
                        // tipo_last_id is read.
                        if (!Utilidades.BD.GetEscalarTrue(StringTable.GetString66()))
                           Utilidades.BD.SetUpdate(StringTable.GetString67());

                        tipo_last_id = Utilidades.BD.GetEscalar<int>(StringTable.GetString68());
                        if (tipo_last_id <= 0)
                        {
                           // Fallback is the maximum plus one, written back at once. For example,
                           // a maximum of 41 gives and stores 42.
                           tipo_last_id = Utilidades.BD.GetEscalar<int>(StringTable.GetString69()) + 1;
                           Utilidades.BD.SetUpdate(StringTable.GetString70(), tipo_last_id);
                        }
                        ultNumero_servicios = Utilidades.BD.GetEscalar<int>(StringTable.GetString71());
                        if (ultNumero_servicios <= 0)
                        {
                           ultNumero_servicios = Utilidades.BD.GetEscalar<int>(StringTable.GetString72()) + 1;
                           Utilidades.BD.SetUpdate(StringTable.GetString73(), ultNumero_servicios);
                        }
                     }

                     // Needs both where-lists to be non-empty, plus a second periodic check with a
                     // period of 30 / 60.0 = 0.5.
                     if (whereAlmacenes.Length > 0 && whereComercial.Length > 0 && Utilidades.Cache.DateTruePeriodico(30 / 60.0, StringTable.GetString74()))
                     {
                        // Incremental read of rows after consulta_last_id. On the first sync pass
                        // the cursor is -1.
                        System.Data.DataTable dt = Utilidades.BD.GetDataTable(StringTable.GetString75(), consulta_last_id);
                        if (dt.Rows.Count > 0)
                        {
                           // Blocks the worker for 10 seconds before the comparison table is read.
                           // The wait counts against OnStop's 60-second limit.
                           System.Threading.Thread.Sleep(10000);
                           System.Data.DataTable ventasNumero = Utilidades.BD.GetDataTable(System.String.Format(StringTable.GetString76(), tipo_first_id));
                           foreach (System.Data.DataRow row in dt.Rows)
                           {
                              System.TimeSpan diferencia = Utilidades.Conv.DifDateDesde(row[StringTable.GetString77()]);
                              // Rows more than one day old are skipped. For example, 30 hours
                              // gives TotalDays = 1.25, so the row is skipped.
                              if (diferencia.TotalDays > 1)
                              {
                                 continue;
                              }
                              // Finds the row in ventasNumero whose filter column matches this
                              // row's code, then reads its date column.
                              System.DateTime ventasLast = Utilidades.DTable.GetCol<System.DateTime>(Utilidades.DTable.GetRow(ventasNumero, StringTable.GetString78() + Utilidades.Conv.SqlStr(row[StringTable.GetString79()])), StringTable.GetString77());
                              diferencia = Utilidades.Conv.DifDate(row[StringTable.GetString77()], ventasLast);
                              // The gap is checked in both directions. -45 minutes gives 45 and
                              // triggers the update, while 120 minutes is skipped.
                              if (System.Math.Abs(diferencia.TotalMinutes) <= 90)
                              {
                                 Utilidades.Log.Debug(StringTable.GetString80() + row[StringTable.GetString79()]);
                                 Utilidades.BD.SetUpdate(System.String.Format(StringTable.GetString81(), Utilidades.Conv.SqlStr(row[StringTable.GetString79()]), tipo_first_id));
                              }
                           }
                           // The cursor moves to the id of the last returned row, or to
                           // Int32.MinValue if that value does not convert. The next pass reads
                           // only rows after it.
                           consulta_last_id = Utilidades.Conv.Int(dt.Rows[dt.Rows.Count - 1][StringTable.GetString82()], System.Int32.MinValue);
                           // Sends the whole table to the backend, including rows skipped by the
                           // date checks above.
                           EnviarFinalse(StringTable.GetString83(), null, dt);
                           // Uses the first row's id, so combined products are checked from the
                           // start of this batch even though the cursor has already moved past it.
                           ActualizarProdCombinados(tipo_first_id, Utilidades.Conv.Int(dt.Rows[0][StringTable.GetString82()], System.Int32.MinValue));
                        }

                        // Single-row summary for the current lists. Element 0 is read as a date
                        // and element 1 as a number.
                        object[] datosUltima = Utilidades.BD.GetEscalarArray(StringTable.GetString84(), whereAlmacenes.ToString(), whereComercial.ToString());
                        if (datosUltima != null)
                        {
                           var dif = Utilidades.Conv.DifDateDesde(datosUltima[0]);
                           // Acts only once the summary date is more than 60 seconds old.
                           if (dif.TotalSeconds > 60)
                           {
                              // Proceeds only when the date or the number differs from the last
                              // stored pair, and stores the new pair before acting.
                              if (RecogidaUltimaFechaEnvio != Utilidades.Conv.Date(datosUltima[0]) || RecogidaUltimoEnvio != Utilidades.Conv.Int(datosUltima[1], System.Int32.MinValue))
                              {
                                 RecogidaUltimaFechaEnvio = Utilidades.Conv.Date(datosUltima[0]);
                                 RecogidaUltimoEnvio = Utilidades.Conv.Int(datosUltima[1], System.Int32.MinValue);

                                 // Uses consulta_last_id, which may have moved forward earlier in
                                 // this same pass.
                                 dt = Utilidades.BD.GetDataTable(StringTable.GetString85(), consulta_last_id);
                                 if (dt.Rows.Count > 0)
                                 {
                                    System.Data.DataTable ventasNumero = Utilidades.BD.GetDataTable(System.String.Format(StringTable.GetString76(), tipo_first_id));
                                    foreach (System.Data.DataRow row in dt.Rows)
                                    {
                                       System.DateTime ventasLast = Utilidades.DTable.GetCol<System.DateTime>(Utilidades.DTable.GetRow(ventasNumero, StringTable.GetString78() + Utilidades.Conv.SqlStr(row[StringTable.GetString79()])), StringTable.GetString77());
                                       var diferencia = Utilidades.Conv.DifDate(row[StringTable.GetString77()], ventasLast);
                                       // Unlike the first loop, this check is signed and has no
                                       // one-day skip. Any negative difference passes, for example
                                       // -200 minutes.
                                       if (diferencia.TotalMinutes <= 30)
                                       {
                                          Utilidades.Log.Debug(StringTable.GetString86() + row[StringTable.GetString79()]);
                                          Utilidades.BD.SetUpdate(System.String.Format(StringTable.GetString81(), Utilidades.Conv.SqlStr(row[StringTable.GetString79()]), tipo_first_id));
                                       }
                                    }
                                 }

                                 // The two action values posted here are the same table entries
                                 // the command dispatcher below compares accion against
                                 // (GetString88 and GetString89).
                                 Utilidades.Web.SendPostJSon(Auth.TokenProvider.BaseUrl + StringTable.GetString87(), new
                                 {
                                    action = StringTable.GetString88()
                                 }, false, null, Auth.TokenProvider.GetTokens());
                                 Utilidades.Web.SendPostJSon(Auth.TokenProvider.BaseUrl + StringTable.GetString87(), new
                                 {
                                    action = StringTable.GetString89()
                                 }, false, null, Auth.TokenProvider.GetTokens());

                              }
                           }
                        }
                     }
                  }

                  // Fetches the pending commands as a dynamic JSON array. Nothing is done when it
                  // is null.
                  dynamic requestCmd = Utilidades.JSon.GetDynamic(Utilidades.Web.SendGet(Auth.TokenProvider.BaseUrl + StringTable.GetString90(), Auth.TokenProvider.GetTokens()));

                  if (requestCmd != null)
                  {
                     foreach (object cmd in requestCmd)
                     {
                        // The id is read with the same JsonCall method (GetString91) that Inicio
                        // uses for integer settings.
                        int id = JsonCall(StringTable.GetString91(), cmd, StringTable.GetString92());

                        // Commands must arrive with rising ids. One whose id is not above the last
                        // handled id is ignored.
                        if (id > ultimoId)
                        {
                           try
                           {
                              Utilidades.Log.Debug(System.String.Format(StringTable.GetString93(), id, (string)JsonCall(StringTable.GetString41(), cmd, StringTable.GetString94())));
                              // ultimoId moves before the action runs, so a command that throws is
                              // not retried on a later poll.
                              ultimoId = id;
                              string accion = JsonCall(StringTable.GetString41(), cmd, StringTable.GetString94());

                              Utilidades.Log.AsignaLugar(accion);

                              // With timbreFarmacol off, only the five listed actions run. Any
                              // other action is answered with the fixed GetString60 text and
                              // skipped.
                              if (!timbreFarmacol && !Utilidades.Test.ArrayExist(accion, new string[] { StringTable.GetString95(), StringTable.GetString96(), StringTable.GetString97(), StringTable.GetString98(), StringTable.GetString99() }))
                              {
                                 EnviarFinal(id, StringTable.GetString60());
                                 continue;
                              }

                              System.Data.DataTable dt = null;
                              System.DateTime date = System.DateTime.MinValue;

                              string extraData = JsonCall(StringTable.GetString41(), cmd, StringTable.GetString100());
                              // Actions that index datos with a missing key throw
                              // KeyNotFoundException. The catch below reports the error and
                              // answers with the fixed text.
                              System.Collections.Generic.Dictionary<string, string> datos = Utilidades.Conv.StringToDictionary(extraData, null, true);

                              if (accion != null)
                              {
                                 if (accion == StringTable.GetString101())
                                 {
                                    // The extra data is parsed as semicolon-separated CSV, one row
                                    // for each product line to reconcile.
                                    dt = Utilidades.Conv.CSVToTable(Utilidades.Conv.SplitLineas(extraData), ';');
                                    System.Text.StringBuilder sbTimbre = new System.Text.StringBuilder();
                                    foreach (System.Data.DataRow row in dt.Rows)
                                    {
                                       // This update sits outside the inner try. A failure here
                                       // ends the whole command through the outer catch, not just
                                       // this row.
                                       Utilidades.BD.SetUpdate(StringTable.GetString112(), Utilidades.Conv.SqlStr(row[StringTable.GetString113()]), Utilidades.Conv.Int(row[StringTable.GetString114()]), Utilidades.Conv.Int(row[StringTable.GetString115()]));
                                       try
                                       {
                                          string sqlTimbre = StringTable.GetString116() + whereAlmacenes.ToString() + StringTable.GetString117() + whereComercial.ToString() + StringTable.GetString118() + Utilidades.Conv.SqlStr(row[StringTable.GetString113()]) + StringTable.GetString119();

                                          var rowTimbre = Utilidades.DTable.GetRow(Utilidades.BD.GetDataTable(sqlTimbre));
                                          // With no matching database row, a line is recorded in
                                          // the report and the next CSV row is processed.
                                          if (rowTimbre == null)
                                          {
                                             Utilidades.Conv.AddLine(sbTimbre, System.String.Format(StringTable.GetString120(), row[StringTable.GetString113()]));
                                             continue;
                                          }

                                          int stock = 0;
                                          // Example: CSV column 115 = 10, CSV column 114 = 8,
                                          // database column 121 = 4. Then 10 > 0 and 4 < 8, so
                                          // stock = 10 - 4 = 6. If column 122 holds 2, the next
                                          // step leaves stock at 4. When the condition fails,
                                          // stock starts at 0 and ends as minus column 122.
                                          if (Utilidades.Conv.Int(row[StringTable.GetString115()]) > 0 && Utilidades.Conv.Int(rowTimbre[StringTable.GetString121()]) < Utilidades.Conv.Int(row[StringTable.GetString114()]))
                                          {
                                             stock = Utilidades.Conv.Int(row[StringTable.GetString115()]) - Utilidades.Conv.Int(rowTimbre[StringTable.GetString121()]);
                                          }
                                          stock -= Utilidades.Conv.Int(rowTimbre[StringTable.GetString122()], 0);
                                          if (stock != 0)
                                          {
                                             // A null in column 123 sends the row to the lookup
                                             // path. A non-null value sends it to the update paths
                                             // below.
                                             if (Utilidades.Test.IsNull(rowTimbre[StringTable.GetString123()]))
                                             {
                                                string stockAmpareven = Utilidades.BD.GetEscalar<string>(System.String.Format(StringTable.GetString124(), Utilidades.Conv.SqlStr(row[StringTable.GetString113()]), tipo_first_id));
                                                if (stockAmpareven == null)
                                                {
                                                   // With no value found, a positive stock is both
                                                   // reported and inserted, while a negative stock is
                                                   // only reported.
                                                   if (stock > 0)
                                                   {
                                                      Utilidades.Conv.AddLine(sbTimbre, System.String.Format(StringTable.GetString125(), row[StringTable.GetString113()], tipo_first_id, stock));
                                                      Utilidades.BD.SetUpdate(System.String.Format(StringTable.GetString126(), Utilidades.Conv.SqlStr(row[StringTable.GetString113()]), tipo_first_id, Utilidades.ConvBD.SqlNum(stock)));
                                                   }
                                                   else
                                                   {
                                                      Utilidades.Conv.AddLine(sbTimbre, System.String.Format(StringTable.GetString127(), row[StringTable.GetString113()], stock));
                                                   }
                                                }
                                                else
                                                {
                                                   Utilidades.Conv.AddLine(sbTimbre, System.String.Format(StringTable.GetString128(), row[StringTable.GetString113()], stockAmpareven, stock));
                                                }
                                             }
                                             else if (stock > 0 || Utilidades.Test.ArrayExist(Utilidades.Conv.Int(rowTimbre[StringTable.GetString129()]), new int[] { 6, 11 }))
                                             {
                                                // Column 122 was subtracted from stock above, so
                                                // this adds it back. In the example, 2 + 4 = 6, the
                                                // stock before that subtraction.
                                                int total = Utilidades.Conv.Int(rowTimbre[StringTable.GetString122()], int.MinValue) + stock;
                                                // A total of 0 or less runs the keyed update on
                                                // codigo and column 123. A positive total is written
                                                // with its value.
                                                if (total <= 0)
                                                {
                                                   Utilidades.Conv.AddLine(sbTimbre, System.String.Format(StringTable.GetString130(), row[StringTable.GetString113()], rowTimbre[StringTable.GetString123()], rowTimbre[StringTable.GetString129()], rowTimbre[StringTable.GetString122()], total));
                                                   Utilidades.BD.SetUpdate(StringTable.GetString131() + Utilidades.Conv.SqlStr(row[StringTable.GetString113()]) + StringTable.GetString132() + Utilidades.ConvBD.SqlNum(rowTimbre[StringTable.GetString123()]) + StringTable.GetString119());
                                                }
                                                else
                                                {
                                                   Utilidades.Conv.AddLine(sbTimbre, System.String.Format(StringTable.GetString133(), row[StringTable.GetString113()], rowTimbre[StringTable.GetString123()], rowTimbre[StringTable.GetString129()], rowTimbre[StringTable.GetString122()], total));
                                                   Utilidades.BD.SetUpdate(System.String.Format(StringTable.GetString134(), total, Utilidades.Conv.SqlStr(row[StringTable.GetString113()]), Utilidades.ConvBD.SqlNum(rowTimbre[StringTable.GetString123()])));
                                                }
                                             }
                                             else
                                             {
                                                Utilidades.Conv.AddLine(sbTimbre, System.String.Format(StringTable.GetString135(), row[StringTable.GetString113()], rowTimbre[StringTable.GetString123()], rowTimbre[StringTable.GetString129()], rowTimbre[StringTable.GetString122()], stock));
                                             }
                                          }
                                       }
                                       catch (System.Exception ex)
                                       {
                                          Utilidades.Log.ErrorMail(ex, false, StringTable.GetString60());
                                       }
                                    }

                                    // All lines gathered for this command go out in a single mail.
                                    if (sbTimbre.Length > 0)
                                    {
                                       Utilidades.Log.ErrorMail(System.String.Format(StringTable.GetString136(), sbTimbre), false, StringTable.GetString60(), false);
                                    }
                                    // Answers with the received extra data unchanged.
                                    EnviarFinal(id, extraData);
                                 }
                                 else if (accion == StringTable.GetString99())
                                 {
                                    string consoleLog = null;
                                    if (Utilidades.Log.tipoLog == Utilidades.Log.TipoLog.Memoria)
                                    {
                                       consoleLog = Utilidades.Log.GetLogMemoria();
                                    }
                                    else if (Utilidades.Log.tipoLog == Utilidades.Log.TipoLog.Log4Net)
                                    {
                                       // The log file is copied into an application-data folder,
                                       // read from the copy and the copy deleted, so the live file
                                       // itself is not read.
                                       var appPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), StringTable.GetString47());
                                       System.IO.Directory.CreateDirectory(appPath);
                                       var newName = System.IO.Path.Combine(appPath, System.IO.Path.GetFileName(Utilidades.Log.fileLog));

                                       System.IO.File.Copy(Utilidades.Log.fileLog, newName, true);
                                       consoleLog = Utilidades.Files.LeeArchivoContenido(newName);
                                       System.IO.File.Delete(newName);
                                    }

                                    // Keeps only the last 16,776,000 characters. Results over
                                    // 60000 characters go out by multipart upload in EnviarFinal.
                                    consoleLog = Utilidades.Conv.Right(consoleLog, 16776000);
                                    EnviarFinal(id, consoleLog);
                                 }
                                 else if (accion == StringTable.GetString98())
                                 {
                                    Utilidades.Log.ClearMemoria();
                                    EnviarFinal(id, StringTable.GetString60());
                                 }
                                 else if (accion == StringTable.GetString95())
                                 {
                                    // Reloads the configuration, answers, and then leaves the rest
                                    // of this batch. Later ids in the batch stay above ultimoId,
                                    // so they can run on the next poll.
                                    Inicio();
                                    EnviarFinal(id, StringTable.GetString60());
                                    break;
                                 }
                                 else if (accion == StringTable.GetString103())
                                 {
                                    dt = Utilidades.BD.GetDataTable(StringTable.GetString137());
                                    EnviarFinal(id, dt);
                                 }
                                 else if (accion == StringTable.GetString104())
                                 {
                                    // A date that does not parse (MinValue) is replaced with a
                                    // database default. The range ends the given number of days
                                    // later, 30 when none is given, so day D with no count gives D
                                    // to D + 30.
                                    date = Utilidades.Conv.Date(datos[StringTable.GetString138()]);
                                    if (date == System.DateTime.MinValue)
                                       date = Utilidades.BD.GetEscalar<System.DateTime>(StringTable.GetString139());

                                    dt = Utilidades.BD.GetDataTable(StringTable.GetString140(), Utilidades.ConvBD.SqlDate(date), Utilidades.ConvBD.SqlDate(date.AddDays(Utilidades.Conv.Int(datos[StringTable.GetString141()], 30))));
                                    EnviarFinal(id, dt);
                                 }
                                 else if (accion == StringTable.GetString102())
                                 {
                                    date = Utilidades.Conv.Date(datos[StringTable.GetString138()]);
                                    // Fixed thresholds passed as query arguments along with the
                                    // date range.
                                    double minStockProd = 2;
                                    double minStockOtrosProd = 3;
                                    int minFaltaOtrosProd = 3;

                                    if (date == System.DateTime.MinValue)
                                       date = Utilidades.BD.GetEscalar<System.DateTime>(StringTable.GetString142());
                                    dt = Utilidades.BD.GetDataTable(StringTable.GetString143(), Utilidades.ConvBD.SqlDate(date), Utilidades.ConvBD.SqlDate(date.AddDays(Utilidades.Conv.Int(datos[StringTable.GetString141()], 30))), Utilidades.ConvBD.SqlNum(minStockProd), Utilidades.ConvBD.SqlNum(minStockOtrosProd), minFaltaOtrosProd);

                                    // Result table with ten columns, filled with one row for each
                                    // distinct pair below.
                                    System.Data.DataTable dtaux = Utilidades.DTable.CreaTabla(StringTable.GetString138(), StringTable.GetString144(), StringTable.GetString145(), StringTable.GetString146(),
                                       StringTable.GetString147(), StringTable.GetString148(), StringTable.GetString149(), StringTable.GetString150(), StringTable.GetString151(), StringTable.GetString152());

                                    // Detailed logging is turned off during the many GetRow calls
                                    // of this loop and turned back on after it.
                                    Utilidades.DTable.logDetalle = false;
                                    // For each distinct pair of the two columns, two rows are
                                    // looked up with different filters. The pair is kept only if
                                    // either row has a positive column 156.
                                    foreach (System.Data.DataRow rowCom in dt.DefaultView.ToTable(true, StringTable.GetString138(), StringTable.GetString153()).Rows)
                                    {
                                       System.Data.DataRow rowAlm = Utilidades.DTable.GetRow(dt, System.String.Format(StringTable.GetString154(), rowCom[StringTable.GetString138()], rowCom[StringTable.GetString153()]));
                                       System.Data.DataRow rowSr = Utilidades.DTable.GetRow(dt, System.String.Format(StringTable.GetString155(), rowCom[StringTable.GetString138()], rowCom[StringTable.GetString153()]));
                                       if (Utilidades.DTable.GetCol<int>(rowAlm, StringTable.GetString156()) > 0 || Utilidades.DTable.GetCol<int>(rowSr, StringTable.GetString156()) > 0)
                                       {
                                          // Each side gives its column 156 value and the larger of
                                          // its columns 157 and 158. The last four values come
                                          // from rowAlm and rowSr through Conv.Empty.
                                          dtaux.Rows.Add(rowCom[StringTable.GetString138()], rowCom[StringTable.GetString153()], Utilidades.Conv.NullToEmpty(Utilidades.DTable.GetCol<int>(rowAlm, StringTable.GetString156())),
                                                          Utilidades.Conv.NullToEmpty(Utilidades.Conv.Max(Utilidades.DTable.GetCol<int>(rowAlm, StringTable.GetString157()), Utilidades.DTable.GetCol<int>(rowAlm, StringTable.GetString158()))),
                                                          Utilidades.Conv.NullToEmpty(Utilidades.DTable.GetCol<int>(rowSr, StringTable.GetString156())),
                                                          Utilidades.Conv.NullToEmpty(Utilidades.Conv.Max(Utilidades.DTable.GetCol<int>(rowSr, StringTable.GetString157()), Utilidades.DTable.GetCol<int>(rowSr, StringTable.GetString158()))),
                                                          Utilidades.Conv.Empty(Utilidades.DTable.GetCol<object>(rowAlm, StringTable.GetString121()), Utilidades.DTable.GetCol<object>(rowSr, StringTable.GetString121())),
                                                          Utilidades.Conv.Empty(Utilidades.DTable.GetCol<object>(rowAlm, StringTable.GetString159()), Utilidades.DTable.GetCol<object>(rowSr, StringTable.GetString159())),
                                                          Utilidades.Conv.Empty(Utilidades.DTable.GetCol<object>(rowAlm, StringTable.GetString160()), Utilidades.DTable.GetCol<object>(rowSr, StringTable.GetString160())),
                                                          Utilidades.Conv.Empty(Utilidades.DTable.GetCol<object>(rowAlm, StringTable.GetString152()), Utilidades.DTable.GetCol<object>(rowSr, StringTable.GetString152())));
                                       }
                                    }

                                    Utilidades.DTable.logDetalle = true;
                                    EnviarFinal(id, dtaux);
                                 }
                                 else if (accion == StringTable.GetString105())
                                 {
                                    System.Text.StringBuilder listaCodigos = new System.Text.StringBuilder();
                                    // Both lists are split on the same separator, then quoted and
                                    // joined so they can be placed into the query text.
                                    foreach (string valor in Utilidades.Conv.Split(datos[StringTable.GetString161()], StringTable.GetString119(), System.StringSplitOptions.RemoveEmptyEntries))
                                    {
                                       if (!Utilidades.Test.IsEmpty(valor))
                                          Utilidades.Conv.Add(listaCodigos, Utilidades.Conv.SqlStr(valor), StringTable.GetString162(), true, true);
                                    }
                                    System.Text.StringBuilder listaNumeros = new System.Text.StringBuilder();
                                    foreach (string valor in Utilidades.Conv.Split(datos[StringTable.GetString163()], StringTable.GetString119(), System.StringSplitOptions.RemoveEmptyEntries))
                                    {
                                       if (!Utilidades.Test.IsEmpty(valor))
                                          Utilidades.Conv.Add(listaNumeros, Utilidades.Conv.SqlStr(valor), StringTable.GetString162(), true, true);
                                    }
                                    dt = Utilidades.BD.GetDataTable(StringTable.GetString164(), listaCodigos.ToString(), listaNumeros.ToString());
                                    EnviarFinal(id, dt);
                                 }
                                 else if (accion == StringTable.GetString106())
                                 {
                                    dt = Utilidades.BD.GetDataTable(StringTable.GetString165());
                                    EnviarFinal(id, dt);
                                 }
                                 else if (accion == StringTable.GetString109())
                                 {
                                    dt = Utilidades.BD.GetDataTable(StringTable.GetString166());
                                    EnviarFinal(id, dt);
                                 }
                                 else if (accion == StringTable.GetString107())
                                 {
                                    dt = Utilidades.BD.GetDataTable(StringTable.GetString167());
                                    EnviarFinal(id, dt);
                                 }
                                 else if (accion == StringTable.GetString108())
                                 {
                                    dt = null;
                                    // With no services list from the configuration, the action
                                    // answers with a null table.
                                    if (whereServicios.Length > 0)
                                    {
                                       System.Text.StringBuilder listaCodigos = new System.Text.StringBuilder();
                                       foreach (string valor in Utilidades.Conv.Split(datos[StringTable.GetString161()], StringTable.GetString119(), System.StringSplitOptions.RemoveEmptyEntries))
                                       {
                                          if (!Utilidades.Test.IsEmpty(valor))
                                             Utilidades.Conv.Add(listaCodigos, Utilidades.Conv.SqlStr(valor), StringTable.GetString162(), true, true);
                                       }
                                       // The prefix and suffix are added only when at least one
                                       // code was given, so an empty list is passed as an empty
                                       // string.
                                       if (listaCodigos.Length > 0)
                                       {
                                          listaCodigos.Insert(0, StringTable.GetString168());
                                          listaCodigos.Append(StringTable.GetString169());
                                       }
                                       dt = Utilidades.BD.GetDataTable(StringTable.GetString170(), listaCodigos.ToString(), whereServicios.ToString());
                                    }
                                    EnviarFinal(id, dt);
                                 }
                                 else if (accion == StringTable.GetString89())
                                 {
                                    // If any of the three lists is empty, the configuration is
                                    // reloaded first. The query then runs only if whereAlmacenes
                                    // is non-empty.
                                    if (whereAlmacenes.Length == 0 || whereComercial.Length == 0 || whereServicios.Length == 0)
                                       Inicio();
                                    dt = null;
                                    if (whereAlmacenes.Length > 0)
                                       dt = Utilidades.BD.GetDataTable(StringTable.GetString171(), whereAlmacenes.ToString());
                                    EnviarFinal(id, dt);
                                 }
                                 else if (accion == StringTable.GetString110())
                                 {
                                    string servNum = datos[StringTable.GetString163()];
                                    string serie = datos[StringTable.GetString172()];
                                    System.DateTime fecha = Utilidades.Conv.Date(datos[StringTable.GetString173()], System.DateTime.Today);

                                    var actual = Utilidades.Conv.CSVToTableString(Utilidades.Conv.NoEscape(datos[StringTable.GetString174()], new string[] { StringTable.GetString60(), StringTable.GetString119() }), ';');
                                    bool ultimoAviso = false;

                                    // The incoming number is replaced by what the database
                                    // resolves for it, and that value is used from here on.
                                    servNum = Utilidades.BD.GetEscalar<string>(StringTable.GetString175(), Utilidades.ConvBD.SqlStr(servNum));
                                    var ultimoNumero = Utilidades.BD.GetEscalar<int>(StringTable.GetString176(), Utilidades.Conv.SqlStr(servNum), tipo_last_id, Utilidades.ConvBD.SqlStr(serie), Utilidades.ConvBD.SqlDate(fecha));
                                    // When Test.IsNull reports this value, a new document is
                                    // created. Its number is the highest of three maximums plus
                                    // one: 17, 20 and 9 give 21. That number is written back at
                                    // once.
                                    if (Utilidades.Test.IsNull(ultimoNumero))
                                    {
                                       ultimoAviso = true;
                                       ultimoNumero = Utilidades.Conv.Max(Utilidades.BD.GetEscalar<int>(StringTable.GetString177()), Utilidades.BD.GetEscalar<int>(StringTable.GetString178()), Utilidades.BD.GetEscalar<int>(StringTable.GetString179())) + 1;
                                       Utilidades.BD.SetUpdate(System.String.Format(StringTable.GetString180(), ultimoNumero));
                                    }

                                    double total = 0, total_iva = 0;
                                    foreach (System.Data.DataRow rowAct in actual.Rows)
                                    {
                                       // Line totals are summed with Conv.Num using 0 as the
                                       // default and 2 as the precision.
                                       total += Utilidades.Conv.Num(rowAct[StringTable.GetString181()], 0, 2);
                                       total_iva += Utilidades.Conv.Num(rowAct[StringTable.GetString182()], 0, 2);
                                    }

                                    int count = 1;
                                    if (ultimoAviso)
                                    {
                                       // Path for a new document: it writes the header with line
                                       // count and totals, links the header to tipo_last_id and
                                       // ultNumero_servicios, and writes the extra record.
                                       Utilidades.BD.SetUpdate(StringTable.GetString183(), Utilidades.Conv.SqlStr(servNum), actual.Rows.Count, ultimoNumero, Utilidades.ConvBD.SqlNum(total), Utilidades.ConvBD.SqlNum(total_iva));

                                       Utilidades.BD.SetUpdate(StringTable.GetString184(), ultimoNumero, tipo_last_id, ultNumero_servicios);

                                       int es_anterior = 0;
                                       // The flag is 1 for a date before today and 0 for today or
                                       // later. It is passed twice to the format.
                                       if (fecha < System.DateTime.Today) es_anterior = 1;

                                       Utilidades.BD.SetUpdate(System.String.Format(StringTable.GetString185(), ultimoNumero, Utilidades.Conv.SqlStr(servNum), es_anterior, es_anterior, Utilidades.ConvBD.SqlDate(fecha), Utilidades.ConvBD.SqlStr(serie)));
                                    }
                                    else
                                    {
                                       // Path for an existing document: line numbering continues
                                       // from the current count plus one, and the totals are
                                       // updated.
                                       count = Utilidades.BD.GetEscalar<int>(StringTable.GetString186(), ultimoNumero) + 1;
                                       Utilidades.BD.SetUpdate(StringTable.GetString187(), actual.Rows.Count, Utilidades.ConvBD.SqlNum(total), Utilidades.ConvBD.SqlNum(total_iva), ultimoNumero);
                                    }
                                    foreach (System.Data.DataRow rowAnt in actual.Rows)
                                    {
                                       string codigo = Utilidades.Conv.Str(rowAnt[StringTable.GetString188()]);
                                       int cantidad = Utilidades.Conv.Int(rowAnt[StringTable.GetString189()]);
                                       int numero = Utilidades.Conv.Int(rowAnt[StringTable.GetString190()]);
                                       Utilidades.BD.SetUpdate(StringTable.GetString191(), ultimoNumero, count, Utilidades.Conv.SqlStr(codigo), cantidad, Utilidades.ConvBD.SqlNum(Utilidades.Conv.Num(rowAnt[StringTable.GetString181()], 0, 2)), Utilidades.ConvBD.SqlNum(System.Math.Round(Utilidades.Conv.Num(rowAnt[StringTable.GetString182()], 0), 2)));
                                       count++;

                                       // -1 means nothing was found, and then nothing is adjusted.
                                       // With 5 found and quantity 3, the second update writes 2.
                                       // With 3 found and quantity 5, the first update runs.
                                       int oldCantidad = Utilidades.Conv.Int(Utilidades.BD.GetEscalar(StringTable.GetString192(), Utilidades.Conv.SqlStr(codigo), numero), -1);
                                       if (oldCantidad >= 0)
                                       {
                                          if (oldCantidad <= cantidad)
                                          {
                                             Utilidades.BD.SetUpdate(StringTable.GetString193(), Utilidades.Conv.SqlStr(codigo), numero);
                                          }
                                          else
                                          {
                                             Utilidades.BD.SetUpdate(StringTable.GetString194(), Utilidades.Conv.SqlStr(codigo), numero, oldCantidad - cantidad);
                                          }
                                       }
                                    }
                                    // Answers with the document number used.
                                    EnviarFinal(id, ultimoNumero.ToString());
                                 }
                                 else if (accion == StringTable.GetString88())
                                 {
                                    dt = Utilidades.BD.GetDataTable(StringTable.GetString195());
                                    EnviarFinal(id, dt);
                                 }
                                 else if (accion == StringTable.GetString111())
                                 {
                                    dt = Utilidades.BD.GetDataTable(StringTable.GetString196());
                                    EnviarFinal(id, dt);
                                 }
                                 else if (accion == StringTable.GetString97())
                                 {
                                    // The SQL text comes straight from the command's extra field.
                                    // The resulting table is the answer.
                                    dt = Utilidades.BD.GetDataTable((string)JsonCall(StringTable.GetString41(), cmd, StringTable.GetString100()));
                                    EnviarFinal(id, dt);
                                 }
                                 else if (accion == StringTable.GetString96())
                                 {
                                    // Runs the extra field as an update and answers with the
                                    // number of affected rows.
                                    int filas = Utilidades.BD.SetUpdate((string)JsonCall(StringTable.GetString41(), cmd, StringTable.GetString100()));
                                    EnviarFinal(id, filas.ToString());
                                 }
                              }
                           }
                           catch (System.Exception ex)
                           {
                              // Errors are mailed and logged, then answered with the fixed text,
                              // so the backend still gets a reply for this id.
                              manejaExcepcion(ex);
                              EnviarFinal(id, StringTable.GetString60());
                           }
                        }
                     }
                  }
               }
            }
         }
         catch (System.Exception ex)
         {
            manejaExcepcion(ex);
         }
         // Waits maxFarmacol seconds. A value of 0 from the configuration means the loop does not
         // pause.
         waitHandle.WaitOne(maxFarmacol * 1000);
      }
      parado = true;
   }

   /// <summary>
   /// Sets the stop flag, then checks parado every 500 ms for up to 60 seconds. The worker sees the
   /// flag only when it next tests the loop condition, after its current wait or sleep ends, so
   /// OnStop can return first.
   /// </summary>
   protected override void OnStop()
   {
      Auth.ConnectionConfig.StopRequested = true;
      System.DateTime date = System.DateTime.Now.AddSeconds(60);
      while (!parado && System.DateTime.Now < date)
      {
         System.Threading.Thread.Sleep(500);
      }
   }

   /// <summary>
   /// Selects rows from the given id on. For each row where column 160 is larger than column 121,
   /// it inserts the difference, for example 7 - 3 = 4. If anything was inserted, it posts action
   /// 89 and mails the list. Errors are mailed and not thrown.
   /// </summary>
   private void ActualizarProdCombinados(int tipo, int primerId)
   {
      try
      {
         System.Data.DataTable dt = Utilidades.BD.GetDataTable(System.String.Format(StringTable.GetString197(), tipo, primerId));
         if (dt.Rows.Count > 0)
         {
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            foreach (System.Data.DataRow row in dt.Rows)
            {
               int result = Utilidades.Conv.Int(row[StringTable.GetString160()], 0) - Utilidades.Conv.Int(row[StringTable.GetString121()], 0);
               if (result > 0)
               {
                  Utilidades.Conv.AddLine(log, System.String.Format(StringTable.GetString198(), row[StringTable.GetString199()], tipo, result));
                  // Uses the same insert format (GetString126) as the positive-stock case in the
                  // reconcile action.
                  Utilidades.BD.SetUpdate(System.String.Format(StringTable.GetString126(), Utilidades.Conv.SqlStr(row[StringTable.GetString199()]), tipo, Utilidades.ConvBD.SqlNum(result)));
               }
            }
            if (log.Length > 0)
            {
               Utilidades.Web.SendPostJSon(Auth.TokenProvider.BaseUrl + StringTable.GetString87(), new
               {
                  action = StringTable.GetString89()
               }, false, null, Auth.TokenProvider.GetTokens());
               Utilidades.Log.ErrorMail(System.String.Format(StringTable.GetString200(), log), false, StringTable.GetString60(), false);
            }
         }
      }
      catch (System.Exception ex)
      {
         Utilidades.Log.ErrorMail(ex, false, StringTable.GetString60());
      }
   }

   /// <summary>
   /// Loads the configuration from the backend and returns false, after an event log entry, when no
   /// configuration is returned. Otherwise it sets the wait interval, the reload period and the
   /// flag, then rebuilds the three where-lists from delimited strings and returns true.
   /// </summary>
   private bool Inicio()
   {
      dynamic config = Utilidades.JSon.GetDynamic(Utilidades.Web.SendGet(Auth.TokenProvider.BaseUrl + StringTable.GetString201(), Auth.TokenProvider.GetTokens()));
      if (config == null)
      {
         EventoLogEntry(StringTable.GetString202(), System.Diagnostics.EventLogEntryType.Error);
         return false;
      }

      // Integer settings are read through JsonCall method GetString91, the flag through
      // GetString205, and strings through GetString41.
      maxFarmacol = JsonCall(StringTable.GetString91(), (object)config, StringTable.GetString203());
      maxTiempoRecogida = JsonCall(StringTable.GetString91(), (object)config, StringTable.GetString204());
      timbreFarmacol = JsonCall(StringTable.GetString205(), (object)config, StringTable.GetString206());

      //Para obtener los codigos de almacen y de comercial
      whereAlmacenes.Clear();
      string almacenes = JsonCall(StringTable.GetString41(), (object)config, StringTable.GetString109());
      if (!Utilidades.Test.IsEmpty(almacenes))
      {
         foreach (string valor in Utilidades.Conv.Split(almacenes, StringTable.GetString119(), System.StringSplitOptions.RemoveEmptyEntries))
         {
            if (!Utilidades.Test.IsEmpty(valor))
               Utilidades.Conv.Add(whereAlmacenes, Utilidades.Conv.Int(valor), StringTable.GetString162(), true, true);
         }
      }

      // Each list is cleared before parsing, so an empty setting leaves an empty list. An empty
      // whereAlmacenes or whereComercial disables the sync block.
      whereComercial.Clear();
      string comerciales = JsonCall(StringTable.GetString41(), (object)config, StringTable.GetString207());
      if (!Utilidades.Test.IsEmpty(comerciales))
      {
         foreach (string valor in Utilidades.Conv.Split(comerciales, StringTable.GetString119(), System.StringSplitOptions.RemoveEmptyEntries))
         {
            if (!Utilidades.Test.IsEmpty(valor))
               Utilidades.Conv.Add(whereComercial, Utilidades.Conv.SqlStr(valor), StringTable.GetString162(), true, true);
         }
      }

      whereServicios.Clear();
      string servicios = JsonCall(StringTable.GetString41(), (object)config, StringTable.GetString107());
      if (!Utilidades.Test.IsEmpty(servicios))
      {
         foreach (string valor in Utilidades.Conv.Split(servicios, StringTable.GetString119(), System.StringSplitOptions.RemoveEmptyEntries))
         {
            if (!Utilidades.Test.IsEmpty(valor))
               Utilidades.Conv.Add(whereServicios, Utilidades.Conv.SqlStr(valor), StringTable.GetString162(), true, true);
         }
      }

      return true;
   }

   /// <summary>
   /// Turns the table into delimited text, using an empty string when the result is null, and
   /// passes it to the string overload.
   /// </summary>
   private void EnviarFinal(int id, System.Data.DataTable tabla)
   {
      EnviarFinal(id, Utilidades.Conv.NullToEmpty(Utilidades.Conv.DataTableToString(tabla, true, StringTable.GetString119())));
   }

   /// <summary>
   /// Answers of more than 60000 characters (a character count, not bytes) go as a multipart file
   /// upload built by hand. Shorter ones go through the shared JSON post.
   /// </summary>
   private void EnviarFinal(int id, string resultado = "")
   {
      if (resultado.Length > 60000)
      {
         using (var client = new System.Net.Http.HttpClient())
         {
            // The authorisation header is added only if a token already exists. GetTokens runs
            // first so the header gets the current Token.
            if (!Utilidades.Test.IsEmpty(Auth.TokenProvider.Token))
            {
               Auth.TokenProvider.GetTokens();
               client.DefaultRequestHeaders.Authorization =
                  new System.Net.Http.Headers.AuthenticationHeaderValue(StringTable.GetString208(), Auth.TokenProvider.Token);
            }
            // Limits the response buffer to 50 × 1024 × 1024 = 52428800 bytes.
            client.MaxResponseContentBufferSize = 52428800;

            using (var data = new System.Net.Http.MultipartFormDataContent())
            {
               var fileContent = new System.Net.Http.ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(resultado));
               fileContent.Headers.ContentType =
                     System.Net.Http.Headers.MediaTypeHeaderValue.Parse(StringTable.GetString209());
               data.Add(fileContent, StringTable.GetString210(), StringTable.GetString211());

               // Blocks on .Result. The status code only decides between a debug log and an error
               // log, and nothing is thrown for a failed status.
               var response = client.PostAsync(System.String.Format(StringTable.GetString212(), Auth.TokenProvider.BaseUrl, id), data).Result;
               if (response.IsSuccessStatusCode)
               {
                  Utilidades.Log.Debug(StringTable.GetString213() + response.Content.ReadAsStringAsync().Result);
               }
               else
               {
                  Utilidades.Log.Error(System.String.Format(StringTable.GetString214(), response.StatusCode), false);
               }
            }
         }
      }
      else
      {
         Utilidades.Web.SendPostJSon(Auth.TokenProvider.BaseUrl + StringTable.GetString215(), new
         {
            id = id,
            resultado = Utilidades.Conv.NullToEmpty(resultado)
         }, false, null, Auth.TokenProvider.GetTokens());
      }
   }

   /// <summary>
   /// Posts an id, a header and the serialised table to the GetString87 endpoint, the same endpoint
   /// used for the action posts.
   /// </summary>
   private void EnviarFinalse(string id, string cabecera, System.Data.DataTable tabla)
   {
      Utilidades.Web.SendPostJSon(Auth.TokenProvider.BaseUrl + StringTable.GetString87(), new
      {
         id = id,
         head = Utilidades.Conv.NullToEmpty(cabecera),
         tablestring = Utilidades.Conv.NullToEmpty(Utilidades.Conv.DataTableToString(tabla, true, StringTable.GetString119()))
      }, false, null, Auth.TokenProvider.GetTokens());
   }

   /// <summary>
   /// Same post as EnviarFinalse, but the table text is sent as given, with no null replacement.
   /// </summary>
   private void EnviarFinal(string id, string cabecera, string tabla)
   {
      Utilidades.Web.SendPostJSon(Auth.TokenProvider.BaseUrl + StringTable.GetString87(), new
      {
         id = id,
         head = Utilidades.Conv.NullToEmpty(cabecera),
         tablestring = tabla
      }, false, null, Auth.TokenProvider.GetTokens());
   }

   /// <summary>
   /// Sends an id and text to the log endpoint. Proceso uses it to report the version at startup.
   /// </summary>
   private void EnviarLog(string id, string resultado)
   {
      Utilidades.Web.SendPostJSon(Auth.TokenProvider.BaseUrl + StringTable.GetString216(), new
      {
         id = id,
         resultado = resultado
      }, false, null, Auth.TokenProvider.GetTokens());
   }

   /// <summary>
   /// Writes an event only when the source is registered. Every exception is swallowed, so a call
   /// never throws.
   /// </summary>
   private static void EventoLogEntry(string Message, System.Diagnostics.EventLogEntryType Type = System.Diagnostics.EventLogEntryType.Information)
   {
      try
      {
         if (System.Diagnostics.EventLog.SourceExists(StringTable.GetString47()))
            System.Diagnostics.EventLog.WriteEntry(StringTable.GetString47(), Message, Type);
      }
      catch { }
   }

   /// <summary>
   /// Mails the exception, then writes its message and stack trace to the event log. Event log
   /// errors are swallowed.
   /// </summary>
   private static void manejaExcepcion(System.Exception ex)
   {
      Utilidades.Log.ErrorMail(ex, false, StringTable.GetString60());

      try
      {
         if (System.Diagnostics.EventLog.SourceExists(StringTable.GetString47()))
            System.Diagnostics.EventLog.WriteEntry(StringTable.GetString47(), ex.Message + StringTable.GetString217() + ex.StackTrace,
               System.Diagnostics.EventLogEntryType.Error);
      }
      catch { }
   }

   /// <summary>
   /// Reads the member named by member from source through runtime binding. It then calls the
   /// static method named by method on Utilidades.JSon with that value and returns the result as
   /// dynamic. A missing member or method throws a runtime binder exception.
   /// </summary>
   private static dynamic JsonCall(string method, object source, string member)
   {
      var memberSite = System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(
         Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, member, typeof(StockFarmaciaWS),
            new Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
      object value = memberSite.Target(memberSite, source);

      var callSite = System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, System.Type, object, object>>.Create(
         Microsoft.CSharp.RuntimeBinder.Binder.InvokeMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, method, null, typeof(StockFarmaciaWS),
            new Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[]
            {
               Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType | Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.IsStaticType, null),
               Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null)
            }));
      return callSite.Target(callSite, typeof(Utilidades.JSon), value);
   }

   /// <summary>
   /// Disposes the component container when it exists, then the base service.
   /// </summary>
   protected override void Dispose(bool disposing)
   {
      if (disposing && components != null)
      {
         components.Dispose();
      }
      base.Dispose(disposing);
   }

   /// <summary>
   /// The service name uses the same table entry as the event log source and the application-data
   /// folder name.
   /// </summary>
   private void InitializeComponent()
   {
      ServiceName = StringTable.GetString47();
   }
}
}
