/*
 * Signs in to a web service and keeps the resulting header value in a shared dictionary. GetTokens
 * holds a lock on that dictionary and posts the profile name; if that is skipped or its result
 * fails a JSon check, it posts the owner and server name instead, then stores a value built from
 * the returned token under a fixed key. It then polls a status endpoint with that header; on
 * failure it clears the dictionary, waits ten seconds and tries again, up to 20 times. The two
 * private helpers resolve member reads and static JSon calls on dynamic results at run time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;
using Utilidades;

namespace Auth {
	class TokenProvider
 {
	internal static string BaseUrl{ get; set; } = Localization.StringTable.GetString34();
		internal static Dictionary<string, string> Tokens{ get; set; } = new Dictionary<string, string>();
		internal static string Token{ get; set; }

	internal static Dictionary<string, string> GetTokens()
	{
		lock(Tokens)
		{
		for(var attempt = 0;attempt < 20;attempt++)
		{
		try
			{
			var failed = false;
				// A header already cached under the key skips sign-in and goes straight to polling
				// with the current Token.
				if(!Tokens.ContainsKey(Localization.StringTable.GetString35()))
			{
			Token = null;
			dynamic result = null;
			if(!Test.IsEmpty(ConnectionConfig.ProfileName))
				result=JSon.GetDynamic(Web.SendPostJSon(BaseUrl+Localization.StringTable.GetString36(), new SingleValuePayload<string>(ConnectionConfig.ProfileName), false, null, null, null, Web.WebClientEx.TipoCookie.Compartida, null, 0, Localization.StringTable.GetString37()));
			// The owner and server name are sent only when the profile-name request was skipped or
			// its result failed the same JSon check applied below.
			if(!Test.IsEmpty(ConnectionConfig.ProfileOwner) && (result==null || InvokeJsonMethod(Localization.StringTable.GetString38(), GetJsonMember(result, Localization.StringTable.GetString39()))))
				{
					string response = Web.SendPostJSon(BaseUrl+Localization.StringTable.GetString36(), new PairPayload<string,string>(ConnectionConfig.ProfileOwner, ConnectionConfig.ServerName), false, null, null, null, Web.WebClientEx.TipoCookie.Compartida, null, 0, Localization.StringTable.GetString37());
					result = JSon.GetDynamic(response);
					if(result==null || InvokeJsonMethod(Localization.StringTable.GetString38(), GetJsonMember(result, Localization.StringTable.GetString39())))
					{
						Log.Error(response);
						failed = true;
					}
				}
			if(!failed)
				{
					if(result!=null && !InvokeJsonMethod(Localization.StringTable.GetString40(), GetJsonMember(result, Localization.StringTable.GetString39())))
					{
					Token = InvokeJsonMethod(Localization.StringTable.GetString41(), GetJsonMember(result, Localization.StringTable.GetString39()));
					Util.SetValorDic(Tokens, Localization.StringTable.GetString35(), Localization.StringTable.GetString42()+Token);
					}else if(!Test.IsEmpty(ConnectionConfig.ProfileName) || !Test.IsEmpty(ConnectionConfig.ProfileOwner))
						failed = true;
				}
			}
			if(!failed)
			{
			string status=null;
			// Polls every 5 seconds until the server returns a non-empty status; a failed request
			// (e.g. an expired token) ends the attempt, so the next one signs in again.
			while(!ConnectionConfig.StopRequested && !Test.IsEmpty(Token))
			{
				try
				{
				status = Web.SendGet(BaseUrl+Localization.StringTable.GetString43(), new Dictionary<string,string>(){{Localization.StringTable.GetString35(),Localization.StringTable.GetString42()+Token}});
				}catch
				{
				break;
				}
				if(!Test.IsEmpty(status))
				break;
				Thread.Sleep(5000);
			}
				// Leaving the retry loop needs a status that Conv.Bool reads as true with a token
				// set, or a stop request; anything else logs an error and falls through to clear
				// and retry.
				if(!ConnectionConfig.StopRequested && (!Conv.Bool(status) || Test.IsEmpty(Token)))
					Log.Error(Localization.StringTable.GetString44());
				else
					break;
			}
			}catch(Exception ex)
			{
				Log.Error(ex);
			}
		// Runs after every unsuccessful attempt, including thrown exceptions, so the next attempt
		// signs in again from scratch.
		Tokens.Clear();
		Thread.Sleep(10000);
		}
		}
		// After 20 failed attempts the dictionary has just been cleared, so the caller receives it
		// empty.
		return Tokens;
	}

	private static dynamic GetJsonMember(object target, string memberName)
	{
		// Reads the named member from the dynamic JSON object, bound at run time as if writing
		// target.member.
		var site = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(TokenProvider), new[]{CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)}));
		return site.Target(site, target);
	}

	private static dynamic InvokeJsonMethod(string methodName, object argument)
	{
		// Calls the named static method on the JSon type with one argument, resolved at run time,
		// so the result type depends on that method.
		var site = CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(TokenProvider), new[]{CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)}));
		return site.Target(site, typeof(JSon), argument);
	}
	}
}
