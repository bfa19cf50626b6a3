<?php
// The Widget Framework's widget pool (021 WidgetConfigManager reads WP_WEBROOT_NO_SLASH: its folder is the part from "wp").
define("WP_WEBROOT_NO_SLASH", '/widget/repository/widgetPool/wp1');
