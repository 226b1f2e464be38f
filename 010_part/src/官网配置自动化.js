(function (appId, publicKey, action, token) {
  // 开放平台应用设置页的公钥配置：action 为 "start" / "stop" / ""（报告下一步）/ 某一步的名称（执行该步）。
  var slot = '__alipayKeySetupToken';
  if (action === 'start') { window[slot] = token; return 'started'; }
  if (action === 'stop') { if (window[slot] === token) delete window[slot]; return 'stopped'; }
  if (!token || window[slot] !== token) return 'stale';
  if (location.hostname !== 'open.alipay.com' || location.search.indexOf('appId=' + encodeURIComponent(appId)) < 0) return 'wrong-page';

  var all = Array.prototype.slice.call(document.querySelectorAll('*'));
  var visible = function (e) { return e.getClientRects().length > 0; };
  var text = function (e) { return (e.innerText || '').replace(/\s+/g, ''); };
  var role = function (e) { return (e.getAttribute && e.getAttribute('role')) || ''; };
  var selected = function (e) {
    return e.checked === true || e.getAttribute('aria-checked') === 'true' || e.getAttribute('aria-selected') === 'true'
      || /(^|[\s_-])(checked|active|selected)($|[\s_-])/.test(e.className || '');
  };
  var clickable = all.filter(function (e) {
    return visible(e) && (/^(BUTTON|A|LABEL)$/.test(e.tagName) || /^(button|radio|tab)$/.test(role(e)));
  });
  var named = function (words, unselected) {
    return clickable.filter(function (e) { return words.indexOf(text(e)) >= 0 && !(unselected && selected(e)); })[0];
  };
  var page = document.body ? text(document.body) : '';
  var key = publicKey.replace(/\s+/g, '');
  var field = all.filter(function (e) { return e.tagName === 'TEXTAREA' && visible(e); })[0];
  var password = all.filter(function (e) { return e.tagName === 'INPUT' && e.type === 'password' && visible(e); })[0];

  // 按页面上最靠后的一步判断：越具体的对话框越先匹配。
  var steps = [
    ['saved', /设置成功|保存成功|修改成功/.test(page) ? document.body : null],
    ['waiting-password', password],
    ['choose-password', named(['使用支付密码', '支付密码验证', '支付密码'])],
    ['confirm-notice', named(['我知道了', '知道了', '确认并继续'])],
    ['fill-key', field && field.value.replace(/\s+/g, '') !== key ? field : null],
    ['submit-key', field ? named(['保存设置', '保存', '提交', '确定']) : null],
    ['choose-key', named(['公钥'], true)],
    ['choose-rsa', named(['RSA2(SHA256)', 'RSA2'], true)],
    ['next-generated', /生成密钥|密钥工具/.test(page) ? named(['下一步']) : null],
    ['next-key', named(['下一步'])],
    ['open-settings', /接口加签方式/.test(page) ? named(['设置', '修改', '去设置']) : null]
  ];
  var current = steps.filter(function (s) { return s[1]; })[0] || ['manual', null];
  if (action === '') return current[0];
  if (action !== current[0] || current[0] === 'saved' || current[0] === 'waiting-password' || current[0] === 'manual') return 'waiting-page';

  var target = current[1];
  if (action === 'fill-key') {
    var proto = window.HTMLTextAreaElement && window.HTMLTextAreaElement.prototype;
    var setter = proto && Object.getOwnPropertyDescriptor(proto, 'value');
    if (setter && setter.set) setter.set.call(target, publicKey); else target.value = publicKey;
    target.dispatchEvent(new Event('input', { bubbles: true }));
    target.dispatchEvent(new Event('change', { bubbles: true }));
  } else {
    target.click();
  }
  return 'acted';
})
