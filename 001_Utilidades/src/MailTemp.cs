/*
 * Gets a temporary address from a web service, then keeps track of the messages that reach it.
 * GetMail stores the address and resets the id cursor, so it must run first. GetMensajes polls the
 * inbox and returns only messages newer than the cursor. GetMensaje fetches the full content of
 * one message, by default the newest one seen. Every JSON value is read through Llamar, and any
 * failure is logged and turned into false, an empty list or an empty Correo.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Utilidades
{
    public class MailTemp
    {
        /// <summary>
        /// Highest message id seen so far; int.MinValue means none yet, so any first message id
        /// counts as new.
        /// </summary>
        public int id = int.MinValue;

        public string mail;

        public MailTemp()
        {
        }

        public bool GetMail()
        {
            try
            {
                var m = JSon.GetDynamic(Web.SendGet(ja.ju.fV()));
                
                // The address is taken from the first element of the response.
                mail = Llamar(typeof(JSon), ja.ju.EX(), m[0]);

                id = int.MinValue;

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return false;
        }

        public List<Correo> GetMensajes(int segEspera = 0)
        {
            List<Correo> l = new List<Correo>();

            try
            {
                if (!Test.IsEmpty(mail))
                {
                    // Deadline for polling; with the default of 0 seconds the inbox is still
                    // fetched once before the loop stops.
                    var limite = DateTime.Now.AddSeconds(segEspera);
                    do
                    {
                        // The request URL is built from the address split by Conv.Remove and
                        // Conv.Substring around ja.ju.FM(), the same split that GetMensaje uses.
                        var ms = JSon.GetDynamic(Web.SendGet(ja.ju.fv() + Conv.Remove(mail, ja.ju.FM()) + ja.ju.fW() + Conv.Substring(mail, ja.ju.FM())));
                        foreach (var m in ms)
                        {
                            var idMensaje = Llamar(typeof(JSon), ja.ju.fw(), m[ja.ju.fX()]);
                            // Messages are kept only if their id is above the cursor, and the
                            // cursor then advances, so a message is returned at most once across
                            // calls; e.g. with id 5, messages 4, 5, 7 give only 7 and leave id at
                            // 7.
                            if (idMensaje > id)
                            {
                                id = idMensaje;

                                l.Add(new Correo()
                                {
                                    id = idMensaje,
                                    from = Llamar(typeof(JSon), ja.ju.EX(), m[ja.ju.fx()]),
                                    subject = Llamar(typeof(JSon), ja.ju.EX(), m[ja.ju.fY()]),
                                    date = Conv.Date(Llamar(typeof(JSon), ja.ju.EX(), m[ja.ju.fy()])),
                                });
                            }
                        }

                        // Polling stops once anything new has arrived or the deadline has passed;
                        // otherwise it waits one second and asks again.
                        if (limite <= DateTime.Now || l.Count > 0)
                        {
                            break;
                        }
                        else
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    while (true);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return l;
        }

        public Correo GetMensaje(int id = int.MinValue)
        {
            // int.MinValue selects the cursor, which is the newest message seen by GetMensajes.
            if (id == int.MinValue)
            {
                id = this.id;
            }

            Correo c = new Correo();

            try
            {
                // Negative ids, including an unset cursor, skip the request and return an empty
                // Correo.
                if (id >= 0)
                {
                    var m = JSon.GetDynamic(Web.SendGet(string.Format(ja.ju.fZ(), Conv.Remove(mail, ja.ju.FM()), Conv.Substring(mail, ja.ju.FM()), id)));

                    c = new Correo()
                    {
                        id = Llamar(typeof(JSon), ja.ju.fw(), m[ja.ju.fX()]),
                        from = Llamar(typeof(JSon), ja.ju.EX(), m[ja.ju.fx()]),
                        subject = Llamar(typeof(JSon), ja.ju.EX(), m[ja.ju.fY()]),
                        date = Conv.Date(Llamar(typeof(JSon), ja.ju.EX(), m[ja.ju.fy()])),
                        body = Llamar(typeof(JSon), ja.ju.EX(), m[ja.ju.X()]),
                        textBody = Llamar(typeof(JSon), ja.ju.EX(), m[ja.ju.fz()]),
                        htmlBody = Llamar(typeof(JSon), ja.ju.EX(), m[ja.ju.GA()]),
                    };
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return c;
        }

        /// <summary>
        /// Calls the static JSon method named by metodo with one argument, found by reflection, its
        /// optional parameters taking their defaults (JSon's readers GetStr and GetInt have one); the
        /// dynamic result can be assigned to int or string fields.
        /// </summary>
        private static dynamic Llamar(Type tipo, string metodo, object valor)
        {
            return tipo.InvokeMember(metodo, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.OptionalParamBinding, null, null, new object[] { valor });
        }

        /// <summary>
        /// Body fields are filled only by GetMensaje; GetMensajes leaves them null.
        /// </summary>
        public class Correo
        {
            public int id;

            public string from;
            public string subject;
            public string body;
            public string textBody;
            public string htmlBody;

            public DateTime date;
        }
    }
}
