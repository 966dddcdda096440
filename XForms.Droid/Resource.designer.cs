#pragma warning disable 1591

namespace XForms.Droid
{
	
	
	public partial class Resource
	{
		
		public class Layout
		{
			/*aapt resource value: 0x7f030000*/ public const int abc_action_bar_title_item = 2130903040;
			
			/*aapt resource value: 0x7f030001*/ public const int abc_action_bar_up_container = 2130903041;
			
			/*aapt resource value: 0x7f030002*/ public const int abc_action_bar_view_list_nav_layout = 2130903042;
			
			/*aapt resource value: 0x7f030003*/ public const int abc_action_menu_item_layout = 2130903043;
			
			/*aapt resource value: 0x7f030004*/ public const int abc_action_menu_layout = 2130903044;
			
			/*aapt resource value: 0x7f030005*/ public const int abc_action_mode_bar = 2130903045;
			
			/*aapt resource value: 0x7f030006*/ public const int abc_action_mode_close_item_material = 2130903046;
			
			/*aapt resource value: 0x7f030007*/ public const int abc_activity_chooser_view = 2130903047;
			
			/*aapt resource value: 0x7f030008*/ public const int abc_activity_chooser_view_list_item = 2130903048;
			
			/*aapt resource value: 0x7f030009*/ public const int abc_alert_dialog_button_bar_material = 2130903049;
			
			/*aapt resource value: 0x7f03000a*/ public const int abc_alert_dialog_material = 2130903050;
			
			/*aapt resource value: 0x7f03000b*/ public const int abc_dialog_title_material = 2130903051;
			
			/*aapt resource value: 0x7f03000c*/ public const int abc_expanded_menu_layout = 2130903052;
			
			/*aapt resource value: 0x7f03000d*/ public const int abc_list_menu_item_checkbox = 2130903053;
			
			/*aapt resource value: 0x7f03000e*/ public const int abc_list_menu_item_icon = 2130903054;
			
			/*aapt resource value: 0x7f03000f*/ public const int abc_list_menu_item_layout = 2130903055;
			
			/*aapt resource value: 0x7f030010*/ public const int abc_list_menu_item_radio = 2130903056;
			
			/*aapt resource value: 0x7f030011*/ public const int abc_popup_menu_item_layout = 2130903057;
			
			/*aapt resource value: 0x7f030012*/ public const int abc_screen_content_include = 2130903058;
			
			/*aapt resource value: 0x7f030013*/ public const int abc_screen_simple = 2130903059;
			
			/*aapt resource value: 0x7f030014*/ public const int abc_screen_simple_overlay_action_mode = 2130903060;
			
			/*aapt resource value: 0x7f030015*/ public const int abc_screen_toolbar = 2130903061;
			
			/*aapt resource value: 0x7f030016*/ public const int abc_search_dropdown_item_icons_2line = 2130903062;
			
			/*aapt resource value: 0x7f030017*/ public const int abc_search_view = 2130903063;
			
			/*aapt resource value: 0x7f030018*/ public const int abc_select_dialog_material = 2130903064;
			
			/*aapt resource value: 0x7f030019*/ public const int calendar_pager_layout = 2130903065;
			
			/*aapt resource value: 0x7f03001a*/ public const int calendar_picker = 2130903066;
			
			/*aapt resource value: 0x7f03001b*/ public const int design_bottom_sheet_dialog = 2130903067;
			
			/*aapt resource value: 0x7f03001c*/ public const int design_layout_snackbar = 2130903068;
			
			/*aapt resource value: 0x7f03001d*/ public const int design_layout_snackbar_include = 2130903069;
			
			/*aapt resource value: 0x7f03001e*/ public const int design_layout_tab_icon = 2130903070;
			
			/*aapt resource value: 0x7f03001f*/ public const int design_layout_tab_text = 2130903071;
			
			/*aapt resource value: 0x7f030020*/ public const int design_menu_item_action_area = 2130903072;
			
			/*aapt resource value: 0x7f030021*/ public const int design_navigation_item = 2130903073;
			
			/*aapt resource value: 0x7f030022*/ public const int design_navigation_item_header = 2130903074;
			
			/*aapt resource value: 0x7f030023*/ public const int design_navigation_item_separator = 2130903075;
			
			/*aapt resource value: 0x7f030024*/ public const int design_navigation_item_subheader = 2130903076;
			
			/*aapt resource value: 0x7f030025*/ public const int design_navigation_menu = 2130903077;
			
			/*aapt resource value: 0x7f030026*/ public const int design_navigation_menu_item = 2130903078;
			
			/*aapt resource value: 0x7f030027*/ public const int dialog = 2130903079;
			
			/*aapt resource value: 0x7f030028*/ public const int month = 2130903080;
			
			/*aapt resource value: 0x7f030029*/ public const int mr_chooser_dialog = 2130903081;
			
			/*aapt resource value: 0x7f03002a*/ public const int mr_chooser_list_item = 2130903082;
			
			/*aapt resource value: 0x7f03002b*/ public const int mr_controller_material_dialog_b = 2130903083;
			
			/*aapt resource value: 0x7f03002c*/ public const int mr_controller_volume_item = 2130903084;
			
			/*aapt resource value: 0x7f03002d*/ public const int mr_playback_control = 2130903085;
			
			/*aapt resource value: 0x7f03002e*/ public const int mr_volume_control = 2130903086;
			
			/*aapt resource value: 0x7f03002f*/ public const int notification_media_action = 2130903087;
			
			/*aapt resource value: 0x7f030030*/ public const int notification_media_cancel_action = 2130903088;
			
			/*aapt resource value: 0x7f030031*/ public const int notification_template_big_media = 2130903089;
			
			/*aapt resource value: 0x7f030032*/ public const int notification_template_big_media_narrow = 2130903090;
			
			/*aapt resource value: 0x7f030033*/ public const int notification_template_lines = 2130903091;
			
			/*aapt resource value: 0x7f030034*/ public const int notification_template_media = 2130903092;
			
			/*aapt resource value: 0x7f030035*/ public const int notification_template_part_chronometer = 2130903093;
			
			/*aapt resource value: 0x7f030036*/ public const int notification_template_part_time = 2130903094;
			
			/*aapt resource value: 0x7f030037*/ public const int select_dialog_item_material = 2130903095;
			
			/*aapt resource value: 0x7f030038*/ public const int select_dialog_multichoice_material = 2130903096;
			
			/*aapt resource value: 0x7f030039*/ public const int select_dialog_singlechoice_material = 2130903097;
			
			/*aapt resource value: 0x7f03003a*/ public const int support_simple_spinner_dropdown_item = 2130903098;
			
			/*aapt resource value: 0x7f03003b*/ public const int week = 2130903099;
			
			public const int mr_media_route_chooser_dialog = -1;
			
			public const int mr_media_route_controller_material_dialog_b = -1;
			
			public const int mr_media_route_list_item = -1;
			
			static Layout()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout()
			{
			}
		}
		
		public class String
		{
			/*aapt resource value: 0x7f07004c*/ public const int ApplicationName = 2131099724;
			
			/*aapt resource value: 0x7f07004b*/ public const int Hello = 2131099723;
			
			/*aapt resource value: 0x7f070034*/ public const int abc_action_bar_home_description = 2131099700;
			
			/*aapt resource value: 0x7f070035*/ public const int abc_action_bar_home_description_format = 2131099701;
			
			/*aapt resource value: 0x7f070036*/ public const int abc_action_bar_home_subtitle_description_format = 2131099702;
			
			/*aapt resource value: 0x7f070037*/ public const int abc_action_bar_up_description = 2131099703;
			
			/*aapt resource value: 0x7f070038*/ public const int abc_action_menu_overflow_description = 2131099704;
			
			/*aapt resource value: 0x7f070039*/ public const int abc_action_mode_done = 2131099705;
			
			/*aapt resource value: 0x7f07003a*/ public const int abc_activity_chooser_view_see_all = 2131099706;
			
			/*aapt resource value: 0x7f07003b*/ public const int abc_activitychooserview_choose_application = 2131099707;
			
			/*aapt resource value: 0x7f07003c*/ public const int abc_capital_off = 2131099708;
			
			/*aapt resource value: 0x7f07003d*/ public const int abc_capital_on = 2131099709;
			
			/*aapt resource value: 0x7f07003e*/ public const int abc_search_hint = 2131099710;
			
			/*aapt resource value: 0x7f07003f*/ public const int abc_searchview_description_clear = 2131099711;
			
			/*aapt resource value: 0x7f070040*/ public const int abc_searchview_description_query = 2131099712;
			
			/*aapt resource value: 0x7f070041*/ public const int abc_searchview_description_search = 2131099713;
			
			/*aapt resource value: 0x7f070042*/ public const int abc_searchview_description_submit = 2131099714;
			
			/*aapt resource value: 0x7f070043*/ public const int abc_searchview_description_voice = 2131099715;
			
			/*aapt resource value: 0x7f070044*/ public const int abc_shareactionprovider_share_with = 2131099716;
			
			/*aapt resource value: 0x7f070045*/ public const int abc_shareactionprovider_share_with_application = 2131099717;
			
			/*aapt resource value: 0x7f070046*/ public const int abc_toolbar_collapse_description = 2131099718;
			
			/*aapt resource value: 0x7f070021*/ public const int accept = 2131099681;
			
			/*aapt resource value: 0x7f070048*/ public const int appbar_scrolling_view_behavior = 2131099720;
			
			/*aapt resource value: 0x7f070001*/ public const int auth_google_play_services_client_facebook_display_name = 2131099649;
			
			/*aapt resource value: 0x7f070000*/ public const int auth_google_play_services_client_google_display_name = 2131099648;
			
			/*aapt resource value: 0x7f070049*/ public const int bottom_sheet_behavior = 2131099721;
			
			/*aapt resource value: 0x7f07004a*/ public const int character_counter_pattern = 2131099722;
			
			/*aapt resource value: 0x7f070018*/ public const int common_google_play_services_api_unavailable_text = 2131099672;
			
			/*aapt resource value: 0x7f07000a*/ public const int common_google_play_services_enable_button = 2131099658;
			
			/*aapt resource value: 0x7f070009*/ public const int common_google_play_services_enable_text = 2131099657;
			
			/*aapt resource value: 0x7f070008*/ public const int common_google_play_services_enable_title = 2131099656;
			
			/*aapt resource value: 0x7f070007*/ public const int common_google_play_services_install_button = 2131099655;
			
			/*aapt resource value: 0x7f070005*/ public const int common_google_play_services_install_text_phone = 2131099653;
			
			/*aapt resource value: 0x7f070006*/ public const int common_google_play_services_install_text_tablet = 2131099654;
			
			/*aapt resource value: 0x7f070004*/ public const int common_google_play_services_install_title = 2131099652;
			
			/*aapt resource value: 0x7f070013*/ public const int common_google_play_services_invalid_account_text = 2131099667;
			
			/*aapt resource value: 0x7f070012*/ public const int common_google_play_services_invalid_account_title = 2131099666;
			
			/*aapt resource value: 0x7f070011*/ public const int common_google_play_services_network_error_text = 2131099665;
			
			/*aapt resource value: 0x7f070010*/ public const int common_google_play_services_network_error_title = 2131099664;
			
			/*aapt resource value: 0x7f070003*/ public const int common_google_play_services_notification_ticker = 2131099651;
			
			/*aapt resource value: 0x7f07001c*/ public const int common_google_play_services_restricted_profile_text = 2131099676;
			
			/*aapt resource value: 0x7f07001b*/ public const int common_google_play_services_restricted_profile_title = 2131099675;
			
			/*aapt resource value: 0x7f07001a*/ public const int common_google_play_services_sign_in_failed_text = 2131099674;
			
			/*aapt resource value: 0x7f070019*/ public const int common_google_play_services_sign_in_failed_title = 2131099673;
			
			/*aapt resource value: 0x7f070002*/ public const int common_google_play_services_unknown_issue = 2131099650;
			
			/*aapt resource value: 0x7f070015*/ public const int common_google_play_services_unsupported_text = 2131099669;
			
			/*aapt resource value: 0x7f070014*/ public const int common_google_play_services_unsupported_title = 2131099668;
			
			/*aapt resource value: 0x7f070016*/ public const int common_google_play_services_update_button = 2131099670;
			
			/*aapt resource value: 0x7f07000c*/ public const int common_google_play_services_update_text = 2131099660;
			
			/*aapt resource value: 0x7f07000b*/ public const int common_google_play_services_update_title = 2131099659;
			
			/*aapt resource value: 0x7f07000f*/ public const int common_google_play_services_updating_text = 2131099663;
			
			/*aapt resource value: 0x7f07000e*/ public const int common_google_play_services_updating_title = 2131099662;
			
			/*aapt resource value: 0x7f07000d*/ public const int common_google_play_services_wear_update_text = 2131099661;
			
			/*aapt resource value: 0x7f070017*/ public const int common_open_on_phone = 2131099671;
			
			/*aapt resource value: 0x7f07001d*/ public const int common_signin_button_text = 2131099677;
			
			/*aapt resource value: 0x7f07001e*/ public const int common_signin_button_text_long = 2131099678;
			
			/*aapt resource value: 0x7f070024*/ public const int create_calendar_message = 2131099684;
			
			/*aapt resource value: 0x7f070023*/ public const int create_calendar_title = 2131099683;
			
			/*aapt resource value: 0x7f07004e*/ public const int day_name_format = 2131099726;
			
			/*aapt resource value: 0x7f070022*/ public const int decline = 2131099682;
			
			/*aapt resource value: 0x7f070051*/ public const int full_date_format = 2131099729;
			
			/*aapt resource value: 0x7f070052*/ public const int google_app_id = 2131099730;
			
			/*aapt resource value: 0x7f07004f*/ public const int invalid_date = 2131099727;
			
			/*aapt resource value: 0x7f07004d*/ public const int library_name = 2131099725;
			
			/*aapt resource value: 0x7f070050*/ public const int month_name_format = 2131099728;
			
			/*aapt resource value: 0x7f070025*/ public const int mr_button_content_description = 2131099685;
			
			/*aapt resource value: 0x7f070026*/ public const int mr_chooser_searching = 2131099686;
			
			/*aapt resource value: 0x7f070027*/ public const int mr_chooser_title = 2131099687;
			
			/*aapt resource value: 0x7f070028*/ public const int mr_controller_casting_screen = 2131099688;
			
			/*aapt resource value: 0x7f070029*/ public const int mr_controller_close_description = 2131099689;
			
			/*aapt resource value: 0x7f07002a*/ public const int mr_controller_collapse_group = 2131099690;
			
			/*aapt resource value: 0x7f07002b*/ public const int mr_controller_disconnect = 2131099691;
			
			/*aapt resource value: 0x7f07002c*/ public const int mr_controller_expand_group = 2131099692;
			
			/*aapt resource value: 0x7f07002d*/ public const int mr_controller_no_info_available = 2131099693;
			
			/*aapt resource value: 0x7f07002e*/ public const int mr_controller_no_media_selected = 2131099694;
			
			/*aapt resource value: 0x7f07002f*/ public const int mr_controller_pause = 2131099695;
			
			/*aapt resource value: 0x7f070030*/ public const int mr_controller_play = 2131099696;
			
			/*aapt resource value: 0x7f070031*/ public const int mr_controller_stop = 2131099697;
			
			/*aapt resource value: 0x7f070032*/ public const int mr_system_route_name = 2131099698;
			
			/*aapt resource value: 0x7f070033*/ public const int mr_user_route_category_name = 2131099699;
			
			/*aapt resource value: 0x7f070047*/ public const int status_bar_notification_info_overflow = 2131099719;
			
			/*aapt resource value: 0x7f070020*/ public const int store_picture_message = 2131099680;
			
			/*aapt resource value: 0x7f07001f*/ public const int store_picture_title = 2131099679;
			
			public const int mr_media_route_chooser_dialog = -1;
			
			public const int mr_media_route_controller_material_dialog_b = -1;
			
			public const int mr_media_route_list_item = -1;
			
			public const int mr_media_route_button_content_description = -1;
			
			public const int mr_media_route_chooser_searching = -1;
			
			public const int mr_media_route_chooser_title = -1;
			
			public const int mr_media_route_controller_disconnect = -1;
			
			public const int mr_media_route_controller_no_info_available = -1;
			
			public const int mr_media_route_controller_pause = -1;
			
			public const int mr_media_route_controller_play = -1;
			
			public const int mr_media_route_controller_settings_description = -1;
			
			public const int mr_media_route_controller_stop = -1;
			
			static String()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String()
			{
			}
		}
	}
}
#pragma warning restore 1591
